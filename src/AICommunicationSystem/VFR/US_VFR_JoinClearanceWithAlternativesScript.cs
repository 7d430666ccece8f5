/*
 * Clears an inbound VFR aircraft at a US field into the pattern with either a downwind entry or a
 * straight-in, and lets the pilot ask once for the other entry. GenerateScript registers the
 * aircraft in the runway's circuit queue and builds the clearance and readback. On the first pass
 * it also adds an optional request action and an evaluator step that pushes a second instance with
 * checkRequest set. That second instance reads the pilot's words and, if they ask for the other
 * entry, swaps assignedJoinType and issues the new clearance without a greeting or a further
 * offer. OnScriptComplete then sets the aircraft flags for the entry given.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US pattern entry after the inbound call: downwind entry or straight-in, with the pilot's
    /// option to ask for the other. An overhead join is not flown here, so it enters downwind.
    /// </summary>
    public class US_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator
    {
        /// <summary>
        /// Only StraightIn or Downwind; the request check may switch it to the other.
        /// </summary>
        private VFRJoinType assignedJoinType;
        /// <summary>
        /// The runway is captured in GenerateScript because OnScriptComplete activates the circuit
        /// on it.
        /// </summary>
        private string storedRunwayId;
        /// <summary>
        /// Set only on the pushed copy. It marks the pass that checks the pilot's request, and it
        /// drops both the greeting and the second offer.
        /// </summary>
        private bool checkRequest;

        public US_VFR_JoinClearanceWithAlternativesScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, VFRJoinType assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType == VFRJoinType.StraightIn ? VFRJoinType.StraightIn : VFRJoinType.Downwind;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // After the readback: a request for the other entry gets that clearance instead.
            if (checkRequest)
            {
                // When the current word list is empty, LastWords is read instead, so the request
                // can still be found.
                List<string> words = commonData.SpeechTranscription.Words;
                if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
                // The words are lowercased so the matches below ignore case.
                string said = string.Join(" ", words).ToLower();
                // Example: assigned Downwind and the pilot said "request straight-in" gives
                // StraightIn; assigned StraightIn and "request left downwind entry" gives
                // Downwind. A downwind switch needs both "downwind" and "request".
                if (said.Contains("straight") && assignedJoinType != VFRJoinType.StraightIn)
                    assignedJoinType = VFRJoinType.StraightIn;
                else if (said.Contains("downwind") && said.Contains("request") && assignedJoinType != VFRJoinType.Downwind)
                    assignedJoinType = VFRJoinType.Downwind;
                else
                {
                    // If no switch is asked for, the empty script has no completion callback, so
                    // this pass changes no aircraft flags.
                    script.SetOnScriptComplete(null);
                    return script;
                }
            }

            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            storedRunwayId = runwayId;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();
            TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;

            // The aircraft is registered before its position is read so that it counts itself.
            // Position 1 gives no traffic text, and position 3 gives ", number " followed by
            // NumberToWords(3).
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            int position = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            string trafficInfo = position > 1 ? ", number " + StringUtilities.NumberToWords(position) : "";
            string direction = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, runwayId);
            // The recheck pass leaves out the controller's comm name, because it answers a call
            // already made.
            string greeting = checkRequest ? "" : ", " + ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication();
            pilotComm = script.NewPilotCommunication();
            string alternative;
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}{greeting}, make straight-in runway {tsRunway.text}{trafficInfo}, report three mile final.",
                    $"{callsignSpoken}{greeting}, make straight in runway {tsRunway.speak}{trafficInfo}, report three mile final.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Straight-in runway {tsRunway.text}, report three mile final, {callsignText}.",
                    $"Straight in runway {tsRunway.speak}, report three mile final, {callsignSpoken}.");
                // The alternative text is used both as the request action's name and as the start
                // of the pilot's phrase.
                alternative = $"Request {direction} downwind entry";
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}{greeting}, enter {direction} downwind runway {tsRunway.text}{trafficInfo}, report midfield downwind.",
                    $"{callsignSpoken}{greeting}, enter {direction} downwind runway {tsRunway.speak}{trafficInfo}, report midfield downwind.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", direction + " downwind");
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Enter {direction} downwind runway {tsRunway.text}, {callsignText}.",
                    $"Enter {direction} downwind runway {tsRunway.speak}, {callsignSpoken}.");
                alternative = "Request straight-in";
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            // The info box is replaced, so it holds only the join type and runway items written
            // above.
            atcComm.infoBoxItemData.additive = false;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // A null spoken runway becomes an empty keyword instead of null.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);

            // The other entry is offered once; the clearance given for it is final.
            if (!checkRequest)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, alternative, true,
                    $"{alternative}, {callsignText}.", $"{alternative}, {callsignSpoken}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // The optional request is recognised by the other entry's word: "downwind" after a
                // straight-in clearance and "straight" after a downwind one.
                evaluator.NewKeyword(assignedJoinType == VFRJoinType.StraightIn ? "downwind" : "straight", KeywordParseRule.Exact);

                // The pushed instance carries the join type given in this pass, and on its
                // checkRequest pass it reads the words that this action caches.
                var recheck = new US_VFR_JoinClearanceWithAlternativesScript(TargetAircraft, ControllerAI, IsProxy, assignedJoinType);
                recheck.checkRequest = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = recheck;
            }
            return script;
        }

        public override void OnScriptComplete()
        {
            // A straight-in marks the circuit intentions as reported and grants the VFR clearance.
            // A downwind entry instead activates the circuit on the stored runway.
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            }
            else
            {
                TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId);
            }
            // Refreshes the aircraft's available actions so they match the new flags.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
