/*
 * Builds the taxi clearance from the aircraft's position to its departure runway: the controller's
 * instruction, info box items and the pilot's readback. GenerateScript first works out a runway
 * entry point and a taxi readback from the path calculator. It uses that readback to set the
 * backtrack flag and, for a player, the final taxi point. It then decides which readback is
 * spoken: one already on the aircraft, an ICAO regional one, or the default. The phrasing then
 * branches on an empty route, ICAO region, intersection departure and runway hold shorts, and the
 * readback gets evaluators for the runway, route and hold short. runwayId is set here and read by
 * OnScriptComplete, so GenerateScript must run first.
 */
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public class TaxiToRunwayInstructionScript : ScriptGenerator
    {
        private string runwayId;
        private bool skipCallsign;

        public TaxiToRunwayInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;
            // Taken from the flight plan's departure runway. This is also what OnScriptComplete
            // assigns, even if the aircraft had a different assigned runway.
            runwayId = TargetAircraft.FlightPlan.planDepartRunway;
            Vector3 startPosition = TargetAircraft.WorldPosition.Position;
            // Vector3.zero means there is no validated entry point. The fallback asks the runway's
            // path for the closest taxi point within the extended runway, measured from the
            // aircraft's position.
            Vector3 runwayEntryPosition =
                TargetAircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? TargetAircraft.ValidatedRunwayEntryPoint
                    : ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, startPosition);

            Phraseology region = ControllerAI.Airport.region;

            // check for backtrack
            TaxiReadback taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                startPosition,
                runwayEntryPosition,
                runwayId,
                TargetAircraft.RunwayIdCrossingsIssued.ToList(),
                Pathing.TaxiDirection.Outgoing);
            // The backtrack flag is set only when the runway is known, so a missing id leaves the
            // flag as it was. An intersection departure enters past the threshold and departs from
            // there, without a backtrack.
            if (ControllerAI.Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runwayDetails))
            {
                aircraftStateFlags.isBacktrackDeparture = !aircraftStateFlags.isIntersectionDeparture && taxiReadback.ReturnRunwayBacktrack(runwayDetails, ControllerAI.CommonData.PlayerData);
            }

            // get readback in group
            bool hasExistingTaxiReadback = TargetAircraft.TaxiReadback.taxiIcao.Count > 0;
            // tr is the readback that is spoken and stored. A readback the aircraft already has
            // (any taxiIcao entries) wins. Otherwise an ICAO region takes the regional readback,
            // and other regions keep the default one computed above.
            TaxiReadback tr = taxiReadback;
            if (hasExistingTaxiReadback)
            {
                tr = TargetAircraft.TaxiReadback;
            }
            else
            {
                // The regional readback is computed whenever the aircraft has none, even though
                // only the ICAO branch uses it.
                TaxiReadback regionalTaxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                    startPosition,
                    runwayEntryPosition,
                    runwayId,
                    TargetAircraft.RunwayIdCrossingsIssued.ToList(),
                    Pathing.TaxiDirection.Outgoing,
                    Vector3.zero, true);

                if (region == Phraseology.ICAO)
                {
                    tr = regionalTaxiReadback;
                }
            }

            // check for departure on runway in use and final hold short logic
            if (TargetAircraft.IsPlayer)
            {
                // The final taxi point comes from the default readback, not from tr. It therefore
                // follows the computed path even when an existing or regional readback is spoken.
                TargetAircraft.AircraftStateFlags.finalTaxiPoint = taxiReadback.ReturnFinalHoldShortInPath(runwayId);
            }
            
            // get speaking info
            TextSpeakPhrase tsTaxiRoute = StringUtilities.ParseTaxiRoute(tr, commonData);
            // tsTaxiRoute is parsed without the region and is used only for the readback keyword
            // check; the region-aware route forms the spoken and displayed text.
            TextSpeakPhrase tsTaxiRouteHsRegion = StringUtilities.ParseTaxiHoldShort(tr, false, region);
            TextSpeakPhrase tsTaxiRouteRegion = StringUtilities.ParseTaxiRoute(tr, commonData, region);
            TextSpeakPhrase tsCrossings = StringUtilities.ParseTaxiCrossings(tr);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, region);

            // intersection logic
            bool isIntersection = aircraftStateFlags.isIntersectionDeparture;
            string _tsIntersectionIcao = aircraftStateFlags.intersectionTaxiwayIcao;
            // The phonetic form is built only for intersection departures and is otherwise empty;
            // the raw taxiway id stays available for text.
            string tsIntersectionIcao = isIntersection ? WordConverter.ConvertLettersToPhonetic(_tsIntersectionIcao) : string.Empty;
            int _tsIntersectionTora = aircraftStateFlags.intersectionToraFeet;

            // complete taxi readback setting
            if (!hasExistingTaxiReadback)
            {
                // A newly chosen readback is stored on the aircraft. A reused one is left in
                // place, and only the player-readback event is raised.
                TargetAircraft.SetTaxiReadback(tr);
            }
            else
            {
                commonData.OnNewPlayerTaxiReadback.Invoke();
            }
            
            // script
            Script script = new Script(OnScriptComplete);
            
            // skipCallsign is set before this generator is handed to the verification script, so a
            // later run by the same instance does not prepend another callsign check.
            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evaluator = script.NewEvaluatorCommunication(true);
                skipCallsign = true;
                ScriptGenerator gs = this;
                var scriptText = new TextSpeakPhrase("Aircraft calling for taxi instruction, say callsign.");
                evaluator.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, gs, scriptText);
            }

            bool regionIsICAO = region == Phraseology.ICAO;
            // An empty route means there are no taxiways to name. The aircraft is told to taxi at
            // its discretion, and the script returns early with a readback accepted on any
            // response.
            if (tr.taxiIcao.Count == 0)
            {
                string instructionText = isIntersection ? $"holding point {_tsIntersectionIcao}, runway {tsRunway.text}" : $"holding point runway {tsRunway.text}";
                string instructionTextSpeak = isIntersection ? $"holding point {tsIntersectionIcao}, runway {tsRunway.speak}" : $"holding point runway {tsRunway.speak}";
                
                atcComm = script.NewAtcCommunication();
                // ICAO uses holding-point wording. Otherwise an intersection departure names the
                // taxiway after the runway, and the plain case names only the runway.
                if (regionIsICAO)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, taxi {instructionText} at pilot's discretion.",
                        $"{callsignSpoken}, taxi {instructionTextSpeak} at pilot's discretion.");
                }
                else if (isIntersection)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, runway {tsRunway.text} at {_tsIntersectionIcao}, taxi at pilot's discretion.",
                        $"{callsignSpoken}, runway {tsRunway.speak} at {tsIntersectionIcao}, taxi at pilot's discretion.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, runway {tsRunway.text}, taxi at pilot's discretion.",
                        $"{callsignSpoken}, runway {tsRunway.speak}, taxi at pilot's discretion.");
                }
                
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", tsRunway.text);
                if (isIntersection)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Intersection", _tsIntersectionIcao);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback, true);
                if (regionIsICAO)
                {
                    action.transmission.NewPhrase($"Taxi {instructionText}, my discretion, {callsignText}.", $"Taxi {instructionTextSpeak}, my discretion, {callsignSpoken}");
                }
                else if (isIntersection)
                {
                    action.transmission.NewPhrase($"Runway {tsRunway.text} at {_tsIntersectionIcao}, taxi my discretion, {callsignText}.", $"Runway {tsRunway.speak} at {tsIntersectionIcao}, taxi my discretion, {callsignSpoken}");
                }
                else if (!ControllerAI.AreCommsBusy())
                {
                    // This fuller form is used only while the controller's comms are not busy; the
                    // busy case below drops the word "taxi".
                    action.transmission.NewPhrase($"Runway {tsRunway.text}, taxi my discretion, {callsignText}.", $"Runway {tsRunway.speak}, taxi my discretion, {callsignSpoken}");
                }
                else
                {
                    action.transmission.NewPhrase($"Runway {tsRunway.text}, my discretion, {callsignText}.", $"Runway {tsRunway.speak}, my discretion, {callsignSpoken}");
                }

                // Any response passes, so this branch has no runway or route check.
                action.parseEntry.NewEvaluator().passOnAnyResponse = true;
                return script;
            }

            atcComm = script.NewAtcCommunication();
            // Only the first runway hold short is named in the phrases and the info box, however
            // many the readback contains.
            bool hasHoldShorts = tr.runwayHoldShorts.Count > 0;
            // In an ICAO region with hold shorts, the instruction stops at the hold short and does
            // not name the departure runway. This flag also removes the runway readback check
            // further down.
            bool icaoRegionOffsetHoldShort = regionIsICAO && hasHoldShorts && tr.taxiIcao.Count > 0;
            TextSpeakPhrase tsHoldShortRunway = default;

            if (hasHoldShorts)
            {
                tsHoldShortRunway = ScriptCommon.ReturnTextSpeakRunway(tr.runwayHoldShorts[0].RunwayIdentifier, region);
            }

            string holdShortTextSuffix = hasHoldShorts ? $", hold short of runway {tsHoldShortRunway.text}" : "";
            string holdShortTextSuffixSpeak = hasHoldShorts ? $", hold short of runway {tsHoldShortRunway.speak}" : "";
            string holdShortTextSuffixIcao = string.Empty;
            string holdShortTextSuffixIcaoSpeak = string.Empty;

            // This applies only to ICAO, non-intersection, no-hold-short cases. The final hold
            // short point on the route is looked up, and its first connection with an id names the
            // holding point, as is in text and phonetically in speech. If none is found, the
            // suffix stays empty and the plain holding point wording is used.
            if (regionIsICAO && !isIntersection && !icaoRegionOffsetHoldShort)
            {
                Pathing.TaxiPoint fhs = tr.ReturnFinalHoldShortInPath(runwayId);
                if (fhs != null)
                {
                    string conn = fhs.ReturnFirstConnectionWithIcao();
                    if (!string.IsNullOrEmpty(conn))
                    {
                        holdShortTextSuffixIcao = conn;
                        holdShortTextSuffixIcaoSpeak = WordConverter.ConvertLettersToPhonetic(conn);
                    }
                }
            }

            // The crossings phrase is prefixed with ", " only when present, so an empty one adds
            // nothing to the sentence.
            string tsCrossingText = !string.IsNullOrEmpty(tsCrossings.text) ? $", {tsCrossings.text}" : "";
            string tsCrossingSpeak = !string.IsNullOrEmpty(tsCrossings.speak) ? $", {tsCrossings.speak}" : "";

            if (regionIsICAO)
            {
                if (icaoRegionOffsetHoldShort)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, taxi via {tsTaxiRouteRegion.text}, hold short of runway {tsHoldShortRunway.text}.",
                        $"{callsignSpoken}, taxi via {tsTaxiRouteRegion.speak}, hold short of runway {tsHoldShortRunway.speak}.");
                }
                else if (isIntersection)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, taxi to holding point {_tsIntersectionIcao}, runway {tsRunway.text} via {tsTaxiRouteRegion.text}{tsCrossingText}.",
                        $"{callsignSpoken}, taxi to holding point {tsIntersectionIcao}, runway {tsRunway.speak} via {tsTaxiRouteRegion.speak}{tsCrossingSpeak}.");
                }
                else if (!string.IsNullOrEmpty(holdShortTextSuffixIcao))
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, taxi to holding point {holdShortTextSuffixIcao}, runway {tsRunway.text}, via {tsTaxiRouteRegion.text}{tsCrossingText}.",
                        $"{callsignSpoken}, taxi to holding point {holdShortTextSuffixIcaoSpeak}, runway {tsRunway.speak}, via {tsTaxiRouteRegion.speak}{tsCrossingSpeak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, taxi holding point runway {tsRunway.text} via {tsTaxiRouteRegion.text}{tsCrossingText}.",
                        $"{callsignSpoken}, taxi holding point runway {tsRunway.speak} via {tsTaxiRouteRegion.speak}{tsCrossingSpeak}.");
                }
            }
            else if (isIntersection)
            {
                // The available distance is given in digits in the text and in words in the
                // speech. For example, an intersectionToraFeet of 6500 shows as "6500 feet
                // available".
                string tsTora = StringUtilities.NumberToWords(_tsIntersectionTora);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, runway {tsRunway.text} at {_tsIntersectionIcao}, taxi via {tsTaxiRouteRegion.text}{holdShortTextSuffix}. Intersection departure, {_tsIntersectionTora} feet available.",
                    $"{callsignSpoken}, runway {tsRunway.speak} at {tsIntersectionIcao}, taxi via {tsTaxiRouteRegion.speak}{holdShortTextSuffixSpeak}. Intersection departure, {tsTora} feet available.");
            }
            else if (hasHoldShorts)
            {
                // Outside ICAO, hold shorts are stated after the route. In the intersection case
                // above, they come in through the hold short suffix instead.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, runway {tsRunway.text}, taxi via {tsTaxiRouteRegion.text}, hold short of runway {tsHoldShortRunway.text}.",
                    $"{callsignSpoken}, runway {tsRunway.speak}, taxi via {tsTaxiRouteRegion.speak}, hold short of runway {tsHoldShortRunway.speak}.");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, runway {tsRunway.text} taxi via {tsTaxiRouteRegion.text}.",
                    $"{callsignSpoken}, runway {tsRunway.speak} taxi via {tsTaxiRouteRegion.speak}.");
            }

            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", tsRunway.text);
            if (isIntersection)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Intersection", _tsIntersectionIcao);
            }

            // Route entries starting with "XRW", in any case, are listed as runway crossings with
            // those three characters removed, so "XRW09" shows "09". Every other entry gets a
            // numbered Taxi Via item. Only Taxi Via items are counted, and the loop stops once the
            // count passes 10, so at most eleven are listed and any later crossings are dropped
            // too.
            int viaCount = 0;
            foreach (string icao in tr.taxiIcao)
            {
                if (icao.StartsWith("XRW", System.StringComparison.OrdinalIgnoreCase))
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Cross Runway", icao.Substring(3));
                }
                else
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem($"Taxi Via {++viaCount}", icao);
                    if (viaCount > 10)
                    {
                        break;
                    }
                }
            }

            if (tr.runwayHoldShorts.Count > 0)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Short", tr.runwayHoldShorts[0].RunwayIdentifier);
            }
            
            // A Hold Position item appears only when the ICAO holding point name was found above.
            if (regionIsICAO && !icaoRegionOffsetHoldShort && !string.IsNullOrEmpty(holdShortTextSuffixIcao))
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", holdShortTextSuffixIcao);
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback, true);

            if (regionIsICAO)
            {
                if (icaoRegionOffsetHoldShort)
                {
                    action.transmission.NewPhrase(
                        $"Taxi via {tsTaxiRouteRegion.text}, hold short of runway {tsHoldShortRunway.text}, {callsignText}.",
                        $"Taxi via {tsTaxiRouteRegion.speak}, hold short of runway {tsHoldShortRunway.speak}, {callsignSpoken}");
                }
                else if (isIntersection)
                {
                    action.transmission.NewPhrase(
                        $"Taxi to holding point {_tsIntersectionIcao}, runway {tsRunway.text} via {tsTaxiRouteRegion.text}{tsCrossingText}, {callsignText}.",
                        $"Taxi to holding point {tsIntersectionIcao}, runway {tsRunway.speak} via {tsTaxiRouteRegion.speak}{tsCrossingSpeak}, {callsignSpoken}");
                }
                else if (!string.IsNullOrEmpty(holdShortTextSuffixIcao))
                {
                    action.transmission.NewPhrase(
                        $"Taxi to holding point {holdShortTextSuffixIcao}, runway {tsRunway.text}, via {tsTaxiRouteRegion.text}{tsCrossingText}, {callsignText}.",
                        $"Taxi to holding point {holdShortTextSuffixIcaoSpeak}, runway {tsRunway.speak}, via {tsTaxiRouteRegion.speak}{tsCrossingSpeak}, {callsignSpoken}");
                }
                else
                {
                    action.transmission.NewPhrase(
                        $"Taxi holding point runway {tsRunway.text} via {tsTaxiRouteRegion.text}{tsCrossingText}, {callsignText}.",
                        $"Taxi holding point runway {tsRunway.speak} via {tsTaxiRouteRegion.speak}{tsCrossingSpeak}, {callsignSpoken}");
                }
            }
            else if (isIntersection)
            {
                action.transmission.NewPhrase(
                    $"Runway {tsRunway.text} at {_tsIntersectionIcao}, taxi via {tsTaxiRouteRegion.text}{holdShortTextSuffix}, {callsignText}.",
                    $"Runway {tsRunway.speak} at {tsIntersectionIcao}, taxi via {tsTaxiRouteRegion.speak}{holdShortTextSuffixSpeak}, {callsignSpoken}");
            }
            else if (hasHoldShorts)
            {
                action.transmission.NewPhrase(
                    $"Runway {tsRunway.text} taxi via {tsTaxiRouteRegion.text}, hold short of runway {tsHoldShortRunway.text}, {callsignText}.",
                    $"Runway {tsRunway.speak} taxi via {tsTaxiRouteRegion.speak}, hold short of runway {tsHoldShortRunway.speak}, {callsignSpoken}");
            }
            else if (!ControllerAI.AreCommsBusy())
            {
                action.transmission.NewPhrase(
                    $"Runway {tsRunway.text} taxi via {tsTaxiRouteRegion.text}, {callsignText}.",
                    $"Runway {tsRunway.speak} taxi via {tsTaxiRouteRegion.speak}, {callsignSpoken}");
                // About one time in five, since the upper bound is excluded, a second, more
                // conversational phrasing is added to the same transmission.
                if (Random.Range(0, 5) == 0)
                {
                    action.transmission.NewPhrase(
                        $"Alright, we'll taxi to runway {tsRunway.text} via {tsTaxiRouteRegion.text}, {callsignText}.",
                        $"Alright, we'll taxi to runway {tsRunway.speak} via {tsTaxiRouteRegion.speak}, {callsignSpoken}");
                }
            }
            else
            {
                // Busy comms shorten the readback by leaving out "taxi".
                action.transmission.NewPhrase(
                    $"Runway {tsRunway.text} via {tsTaxiRouteRegion.text}, {callsignText}.",
                    $"Runway {tsRunway.speak} via {tsTaxiRouteRegion.speak}, {callsignSpoken}");
            }

            // In the offset hold short case the readback never names the departure runway, so a
            // runway keyword check would have nothing to match and is left out.
            if (!icaoRegionOffsetHoldShort)
            {
                // runway parse entry
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase($"clarify departure runway {tsRunway.text}", $"clarify departure runway {tsRunway.speak}");
            }

            // taxi route parse entry
            evaluator = action.parseEntry.NewEvaluator();
            // Every readback that reaches this point is checked for the route as an exact taxi
            // keyword, using the region-free parse; the correction repeats the route.
            evaluator.NewKeyword(tsTaxiRoute.speak ?? "", KeywordParseRule.TaxiExact);
            evaluator.atcResponse.NewPhrase($"taxi via {tsTaxiRoute.text}", $"taxi via {tsTaxiRoute.speak}");

            // hold short parse evaluator
            if (tr.runwayHoldShorts.Count > 0)
            {
                // The hold short check uses the region-aware hold short phrase of the whole
                // readback as an exact runway keyword, and repeats that phrase as the correction.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(tsTaxiRouteHsRegion.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase(tsTaxiRouteHsRegion.text ?? "", tsTaxiRouteHsRegion.speak ?? "");
            }

            return script;
        }

        /// <summary>
        /// Runs when the script completes. The runway set in GenerateScript becomes the assigned
        /// runway, and the aircraft is added to the controller's shortened callsign list.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.assignedRunway = runwayId;
            ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);
        }
    }
}
