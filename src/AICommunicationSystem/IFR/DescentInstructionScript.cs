/*
 * Builds the scripted exchange in which ATC gives an aircraft its descent instruction toward the
 * flight plan destination, and the pilot reads it back. GenerateScript fills the shared fields:
 * destination airport, region, transition altitude, runway phrase, and altimeter phrase and title.
 * It can insert a callsign check for the player, then hands the Script to one of four builders
 * depending on whether a STAR is planned, whether it has altitude restrictions, and the region.
 * Each builder adds an ATC transmission with info box items, a pilot readback action, and
 * evaluators that match keywords in the readback. Those fields must be set by GenerateScript
 * before any builder runs. OnScriptComplete fires when the script ends, updates the aircraft flags
 * and asks the controller to refresh its actions.
 */
using System.Collections.Generic;
using UnityEngine;

using System.Text;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Script generator for descent clearances; the target aircraft, controller and proxy flag are
    /// held by the base class, and this class adds only the one-shot callsign check flag.
    /// </summary>
    public class DescentInstructionScript : ScriptGenerator
    {
        #region Private Variables
        /// <summary>
        /// ICAO code from the flight plan, used as the key into AirportsByIcao; the lookups throw
        /// if the code is not present.
        /// </summary>
        private string destIcao;
        private string destName;
        /// <summary>
        /// Title half of the altimeter pair from ReturnAltimeterParsed, used as the info box
        /// heading for the altimeter value.
        /// </summary>
        private string altTitle;
        /// <summary>
        /// Transition altitude parsed from the flight plan string; ReturnAltitudeDynamic uses it to
        /// choose the altitude wording and to say whether the altimeter should be appended.
        /// </summary>
        private int transAlt;
        /// <summary>
        /// Taken from the destination airport; it selects the FAA wording or the other wording in
        /// every builder.
        /// </summary>
        private Phraseology region;

        private CommonData commonData;

        /// <summary>
        /// Runway text and speech, built once in GenerateScript from the runway stored on the
        /// aircraft flags.
        /// </summary>
        private TextSpeakPhrase tsRunway;
        /// <summary>
        /// Altimeter text and speech from the destination METAR; DescendStarICAO replaces it with a
        /// comma-prefixed or empty phrase, so reads after that call see the altered value.
        /// </summary>
        private TextSpeakPhrase tsAltimeter;

        private Airport destAirport;

        /// <summary>
        /// When true and the aircraft is the player, a callsign check step is inserted; it is
        /// cleared as soon as that happens, so a later GenerateScript call on the same instance
        /// does not add it again.
        /// </summary>
        private bool verifyCallsign;
        #endregion

        #region Public Variables
        #endregion

        #region Mono Functions
        /// <summary>
        /// Only stores the callsign check flag; the rest of the setup is deferred to
        /// GenerateScript, which reads live flight plan and airport data.
        /// </summary>
        public DescentInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.verifyCallsign = verifyCallsign;
        }
        #endregion

        #region Loading Scripts
        /// <summary>
        /// Fills the shared fields, validates the runway, and then dispatches to exactly one
        /// builder, returning the script that builder populated.
        /// </summary>
        public override Script GenerateScript()
        {
            // Cached before any builder runs, because every builder passes commonData to NewAction
            // and related calls.
            commonData = ControllerAI.CommonData;

            // OnScriptComplete is passed as the completion callback, so the flag updates there
            // happen only after the whole exchange has played.
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags af                   = TargetAircraft.AircraftStateFlags;
            // These two flags are set when the script is generated, before any transmission plays;
            // OnScriptComplete sets hasDescentInstruction again on completion.
            af.hasDescentInstruction                = true;
            af.hasSpokenExpectStar                  = true;

            destIcao                                = TargetAircraft.FlightPlan.planDestinationIcao;
            // Indexing AirportsByIcao throws KeyNotFoundException for an unknown destination code,
            // so GenerateScript needs a destination that exists in the airport data.
            destName                                = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[destIcao].name);
            // The same dictionary entry is fetched again to keep the Airport object; its region
            // and METAR drive the rest of the wording.
            destAirport                             = ControllerAI.CommonData.AirportData.AirportsByIcao[destIcao];
            region                                  = destAirport.region;

            (altTitle, tsAltimeter)                 = StringUtilities.ReturnAltimeterParsed(destAirport.metar, region);

            bool useStar                            = TargetAircraft.FlightPlan.planHasStar;
            // Restrictions can only count when a STAR is planned; with no STAR this stays false,
            // and assignedStar is never dereferenced.
            bool useStarRestrictions                = useStar && TargetAircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;
            // int.Parse throws FormatException if the plan's transition altitude string is empty
            // or not numeric.
            transAlt                                = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);

            // The out flag reports that the approach had to be recalled; the returned runway is
            // stored on the flags so that ReturnTextSpeakRunway and later readers use the
            // validated value.
            string runway                           = TargetAircraft.FlightPlan.GetAndValidateDestRunway(TargetAircraft, commonData, out bool recalledApproach);
            TargetAircraft.AircraftStateFlags.assignedRunway = runway;

            // Catch case: player wants vectors or approach is invalid from sampling issues
            if (recalledApproach)
            {
                // A recalled approach is rebuilt here, before the builders read assignedApproach
                // for shelf and planned altitudes.
                Singleton <FlightPlanningUtilities>.main.RegenerateApproach(destAirport, TargetAircraft, commonData);
            }

            // Built after the possible approach rebuild, from the runway just stored on the flags.
            tsRunway                = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);

            // Insert verify callsign if player
            if (TargetAircraft.IsPlayer && verifyCallsign)
            {
                // insertNext places the callsign evaluator immediately next in the script, ahead
                // of the descent communications added below.
                EvaluatorCommunication ec = script.NewEvaluatorCommunication(insertNext: true);
                // Cleared before the evaluator script is created, so this step runs at most once
                // per generator instance.
                verifyCallsign                      = false;

                TextSpeakPhrase atcResponse         = new("Aircraft calling for descent instruction, say callsign.");
                // The verify script receives this generator and the prompt that ATC speaks when
                // asking the pilot for a callsign.
                ec.pushScriptOnStart                = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, atcResponse);
            }

            // Handle case if star and we've already entered star
            if (useStar && af.hasEnteredStar && TargetAircraft.WaypointPath.CurrentWaypoint.isStar == false)
            {
                // A STAR is planned but the aircraft has already entered it and its current
                // waypoint is no longer a STAR point, so the no-STAR wording is used instead of a
                // STAR clearance.
                NoStar(ref script);
                return script;
            }

            // Dispatch on STAR use and restrictions: a STAR without restrictions goes to
            // DescendStarNoRestrictionsFAA for FAA, or to DescendStarICAO without restrictions for
            // other regions.
            if (useStar && useStarRestrictions == false)
            {
                if (region == Phraseology.FAA)      { DescendStarNoRestrictionsFAA(ref script); }
                else                                { DescendStarICAO(ref script, useRestrictions: false, region); }
                return script;
            }

            else if (useStar && useStarRestrictions)
            {
                // With a STAR that has altitude restrictions, FAA gets the descend-via wording and
                // other regions get DescendStarICAO with restrictions enabled.
                if (region == Phraseology.FAA)      { DescendStarWithRestrictionsFAA(ref script); }
                else                                { DescendStarICAO(ref script, useRestrictions: true, region); }
                return script;
            }

            else if (useStar == false)
            {
                // With no STAR at all, NoStar decides between an explicit altitude and a bare
                // runway expectation.
                NoStar(ref script);
                return script;
            }
            return script;
        }

        /// <summary>
        /// Runs after the script finishes: it marks the aircraft as waiting for a ready-for-descent
        /// call, as instructed and as past cruise, then lets the controller recompute its pending
        /// actions for that aircraft.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.waitingCallReadyDescent       = true;
            TargetAircraft.AircraftStateFlags.hasDescentInstruction         = true;
            TargetAircraft.AircraftStateFlags.hasReachedCruise              = true;

            ControllerAI.TryRefreshActions(TargetAircraft);
        }

        /// <summary>
        /// Builds the clearance used when no STAR applies: a descend instruction with an altitude
        /// when one lower than the current altitude can be computed, otherwise only "expect
        /// runway".
        /// </summary>
        private void NoStar(ref Script script)
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            int noStarDescentAltitude = ComputeNoStarDescentAltitude();
            int aircraftAltitude = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
            // An altitude is spoken only when it is positive and below the current altitude.
            // Example: floor 3000 and aircraft at 24000 gives 24000/2 = 12000, and 12000 < 24000,
            // so the altitude is included. With the aircraft at 3000, the target 3000 is not below
            // it, so only the runway is given.
            bool includeExplicitAltitude = noStarDescentAltitude > 0 && noStarDescentAltitude < aircraftAltitude;

            // These start empty so that the phrase and info box code below can concatenate them
            // safely when no altitude is issued.
            TextSpeakPhrase altTSP = new TextSpeakPhrase(string.Empty);
            TextSpeakPhrase altimeterComp = new TextSpeakPhrase(string.Empty);
            // The unprefixed altimeter text is kept for the info box value, separate from the
            // comma-prefixed version appended to the spoken phrases.
            string tsAltimeterText = tsAltimeter.text;
            string altVr = string.Empty;
            bool usingInHg = false;

            if (includeExplicitAltitude)
            {
                // The assigned altitude and the last spoken altitude are both updated, so later
                // scripts treat this altitude as already issued.
                af.SetAssignedAltitude(noStarDescentAltitude, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
                af.lastSpokenAltitude = af.assignedAltitude;
                // Update both strings
                altTSP  = StringUtilities.ReturnAltitudeDynamic(af.assignedAltitude, transAlt, this.region, out usingInHg, false, useMetricAltitude);
                // The plain altitude text becomes the NumericExact keyword the readback must
                // contain.
                altVr = altTSP.text;
                // The altimeter setting is appended only when ReturnAltitudeDynamic reports inches
                // of mercury, with a leading comma so it reads "…altitude, altimeter" in the
                // sentence.
                altimeterComp = usingInHg ? new TextSpeakPhrase(", " + tsAltimeter.text, ", " + tsAltimeter.speak) : new TextSpeakPhrase(string.Empty);
            }

            // FAA says "descend and maintain", other regions say "descend to"; ordTitle is the
            // capitalized form used as the readback opening and as the info box heading.
            string aord = (region == Phraseology.FAA) ? "descend and maintain" : "descend to";
            string ordTitle = StringUtilities.CapitalizeFirstInSentence(aord);

            atcComm = script.NewAtcCommunication(false);
            // The ATC sentence has the same shape in both regions; the regional difference comes
            // only from aord and from whether the altimeter suffix was built.
            if (region == Phraseology.FAA)
            {
                if (includeExplicitAltitude)
                {
                    atcComm.transmission.NewPhrase(   $"{callsignText}, {aord} {altTSP.text}{altimeterComp.text}.",
                                                      $"{callsignSpoken}, {aord} {altTSP.speak}{altimeterComp.speak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(   $"{callsignText}, expect runway {tsRunway.text}.",
                                                      $"{callsignSpoken}, expect runway {tsRunway.speak}.");
                }
            }
            else
            {
                if (includeExplicitAltitude)
                {
                    atcComm.transmission.NewPhrase(   $"{callsignText}, {aord} {altTSP.text}{altimeterComp.text}.",
                                                      $"{callsignSpoken}, {aord} {altTSP.speak}{altimeterComp.speak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(   $"{callsignText}, expect runway {tsRunway.text}.",
                                                      $"{callsignSpoken}, expect runway {tsRunway.speak}.");
                }
            }

            // The runway and altimeter info box items are added in every case; the altitude item
            // is added only when an altitude was issued.
            atcComm.infoBoxItemData.NewInfoBoxItem(    "Landing Runway",    tsRunway.text);
            if (includeExplicitAltitude)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(     ordTitle,            altTSP.text);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem(     altTitle,            tsAltimeterText);

            pilotComm = script.NewPilotCommunication(false);
            // This path uses the acknowledgeInstruction map entry, unlike the STAR builders, which
            // use readback.
            action = pilotComm.NewAction(TargetAircraft,
                                                commonData,
                                                ScriptCommon.acknowledgeInstruction
                                                );
            if (region == Phraseology.FAA)
            {
                // When comms are not busy, FAA readbacks add a casual "Alright" variant with
                // probability 1/5, since Random.Range(0, 5) returns an integer from 0 to 4. Busy
                // comms get only the plain readback.
                if (ControllerAI.AreCommsBusy() == false)
                {
                    if (includeExplicitAltitude)
                    {
                        action.transmission.NewPhrase(  $"{ordTitle} {altTSP.text}, {callsignText}.",
                                                        $"{ordTitle} {altTSP.speak}, {callsignSpoken}.");

                        if (Random.Range(0, 5) == 0)
                        {
                            action.transmission.NewPhrase(  $"Alright, {aord} {altTSP.text}, {callsignText}.",
                                                            $"Alright, {aord} {altTSP.speak}, {callsignSpoken}.");
                        }
                    }
                    else
                    {
                        action.transmission.NewPhrase(  $"Runway {tsRunway.text}, {callsignText}.",
                                                        $"Runway {tsRunway.speak}, {callsignSpoken}.");

                        if (Random.Range(0, 5) == 0)
                        {
                            action.transmission.NewPhrase(  $"Alright, runway {tsRunway.text}, {callsignText}.",
                                                            $"Alright, runway {tsRunway.speak}, {callsignSpoken}.");
                        }
                    }
                }
                else
                {
                    if (includeExplicitAltitude)
                    {
                        action.transmission.NewPhrase(  $"{ordTitle} {altTSP.text}, {callsignText}.",
                                                        $"{ordTitle} {altTSP.speak}, {callsignSpoken}.");
                    }
                    else
                    {
                        action.transmission.NewPhrase(  $"Runway {tsRunway.text}, {callsignText}.",
                                                        $"Runway {tsRunway.speak}, {callsignSpoken}.");
                    }
                }
            }
            else
            {
                // The non-FAA readback repeats the altimeter suffix when it was built, while the
                // FAA readback leaves it out.
                if (includeExplicitAltitude)
                {
                    action.transmission.NewPhrase(  $"{ordTitle} {altTSP.text}{altimeterComp.text}, {callsignText}.",
                                                    $"{ordTitle} {altTSP.speak}{altimeterComp.speak}, {callsignSpoken}.");
                }
                else
                {
                    action.transmission.NewPhrase(  $"Expect runway {tsRunway.text}, {callsignText}.",
                                                    $"Expect runway {tsRunway.speak}, {callsignSpoken}.");
                }
            }
            // Parsing

            // SPOKESPERSON Aircraft readback of runway needs to use abbreviated phonetics to avoid misinterpreation
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The runway evaluator matches the spoken runway with RunwayExact and joins it with
            // the other elements; the null guard passes an empty keyword if the speech form is
            // missing.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase($"runway {tsRunway.text}", $"runway {tsRunway.speak}");

            if (includeExplicitAltitude)
            {
                // A second, standalone evaluator checks the altitude only when one was issued, and
                // its ATC response restates the instruction prefixed with "Negative".
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(altVr ?? "", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(   "Negative, " + aord + " " + altTSP.text,
                                                            "Negative, " + aord + " " + altTSP.speak);
            }
        }

        /// <summary>
        /// Returns 0 when no floor is known, otherwise half the current altitude rounded to the
        /// nearest thousand, never below the floor, then rounded to hundreds. Example: aircraft at
        /// 35000 and floor 6000 give 35000/2 = 17500, which rounds to a thousand; that beats 6000
        /// and is returned.
        /// </summary>
        private int ComputeNoStarDescentAltitude()
        {
            int floor = ComputeNoStarFloor();
            // A floor of 0 or less means none of the approach, arrival or plan sources gave a
            // minimum, and NoStar treats the 0 result as "omit the altitude".
            if (floor <= 0)
            {
                return 0;
            }

            int aircraftAltitude = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
            // Integer division halves the rounded altitude before rounding to thousands; Max
            // applies the floor, so a low aircraft gets the floor itself.
            int normalizedTarget = Mathf.Max(ExtensionMethods.RoundToNearestThousand(aircraftAltitude / 2), floor);
            if (normalizedTarget <= 0)
            {
                return 0;
            }

            return ExtensionMethods.RoundToNearestHundred(normalizedTarget);
        }

        /// <summary>
        /// The floor is the highest of three minima: the highest planned altitude on the assigned
        /// approach (0 when there is no approach), the shelf altitude derived from the approach,
        /// and the plan's shelf altitude.
        /// </summary>
        private int ComputeNoStarFloor()
        {
            int approachMinimum = TargetAircraft.FlightPlan.assignedApproach != null
                ? TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, isFix: false)
                : 0;
            int arrivalMinimum = TargetAircraft.FlightPlan.ReturnShelfAltFromApproach();
            int planMinimum    = TargetAircraft.FlightPlan.shelfAltitide;
            return Mathf.Max(approachMinimum, Mathf.Max(arrivalMinimum, planMinimum));
        }
        /// <summary>
        /// Builds the STAR descent for regions other than FAA. With restrictions it names a
        /// restriction altitude and uses "descend via STAR to"; otherwise it picks a plain altitude
        /// from the fallbacks. The region parameter receives the field's value from GenerateScript.
        /// </summary>
        private void DescendStarICAO(ref Script script, bool useRestrictions, Phraseology region)
        {
            int restrictionAltitude = 0;
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;

            if (useRestrictions)
            {
                // The highest planned altitude on the STAR decides whether the aircraft is still
                // above the procedure's altitudes.
                int assignedStarMaxAltitude = TargetAircraft.FlightPlan.assignedStar.ReturnHighestPlannedAlt();

                int aircraftAltitude = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
                // Example: STAR max 11000 and aircraft at 15000. The aircraft is above every STAR
                // altitude, so the next restricted STAR waypoint ahead is searched for instead of
                // using the lowest restriction directly.
                if (assignedStarMaxAltitude > 0 && aircraftAltitude > assignedStarMaxAltitude)
                {
                    // The search is anchored at the path's last waypoint, or at the current
                    // waypoint when the last one is the invalid sentinel.
                    Waypoint anchorWaypoint = TargetAircraft.WaypointPath.LastWaypoint;
                    if (anchorWaypoint.Equals(Waypoint.invalidWaypoint))
                    {
                        anchorWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
                    }
                    // The complete path is rebuilt from the flight plan and positioned at the
                    // anchor by its name id, so the search begins from where the aircraft is on
                    // the route.
                    WaypointPath completePath = TargetAircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                    completePath.SetIndexFromSampleId(anchorWaypoint.nameId);
                    Waypoint restrictionWaypoint = completePath.ReturnNextWaypointWithRestriction(aircraftAltitude, above: true, starOnly: true, maxAhead: true);
                    // Unlikely to hit this situation, but just as a safeguard, just default to no restrictions above
                    int fallbackAltitude = restrictionWaypoint.plannedAlt;
                    // When a restricted waypoint with a planned altitude is found, that altitude
                    // is used, but useRestrictions is turned off so the wording becomes a plain
                    // "descend to" rather than descend via STAR.
                    if (fallbackAltitude > 0)
                    {
                        restrictionAltitude = fallbackAltitude;
                        useRestrictions = false;
                    }
                    else
                    {
                        // When no such waypoint is found, the STAR's lowest restriction is used;
                        // -1 means it has none, and the code then drops to the non-restricted
                        // fallbacks below.
                        int lowestRestriction = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();
                        if (lowestRestriction != -1)
                        {
                            restrictionAltitude = lowestRestriction;
                        }
                        else
                        {
                            useRestrictions = false;
                        }
                    }
                }
                else
                {
                    // When the aircraft is at or below the STAR's highest altitude, or that
                    // altitude is unknown, the lowest STAR restriction is the target, again with
                    // -1 meaning none.
                    int lowestRestriction = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();
                    if (lowestRestriction != -1)
                    {
                        restrictionAltitude = lowestRestriction;
                    }
                    else
                    {
                        useRestrictions = false;
                    }
                }
            }

            // Runs only when no altitude was chosen above; an altitude kept from the
            // restricted-waypoint search stays as it is even though useRestrictions is now false.
            if (useRestrictions == false && restrictionAltitude <= 0)
            {
                // Use the higher of the approach planned altitude and the plan shelf altitude
                int approachMinimum = TargetAircraft.FlightPlan.assignedApproach != null
                    ? TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, isFix: false)
                    : 0;
                // The shelf here combines only the approach's highest planned altitude and the
                // plan shelf, without the arrival shelf that ComputeNoStarFloor also considers.
                int computedShelf = Mathf.Max(approachMinimum, TargetAircraft.FlightPlan.shelfAltitide);

                // With a positive shelf the target is half the current altitude rounded to
                // thousands, but never below the shelf. Example: 30000 with shelf 4000 gives
                // 15000; 6000 with shelf 4000 gives 4000.
                if (computedShelf > 0)
                {
                    // Fallback if no restrictions
                    restrictionAltitude = Mathf.Max(ExtensionMethods.RoundToNearestThousand(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) / 2), computedShelf);
                }
                else
                {
                    // With no shelf, the altitude comes from the procedure ahead, chosen by the
                    // type of the current waypoint.
                    Waypoint cpw = TargetAircraft.WaypointPath.CurrentWaypoint;

                    // On the en-route part, the first STAR waypoint's planned altitude is used
                    // when a STAR exists, otherwise the first approach waypoint's; on the STAR,
                    // the first approach waypoint's planned altitude is used.
                    if (cpw.isRoute)  { restrictionAltitude = TargetAircraft.FlightPlan.planHasStar ? TargetAircraft.FlightPlan.assignedStar.ReturnFirstWaypointInProcedure().plannedAlt : TargetAircraft.FlightPlan.assignedApproach.ReturnFirstApproachWaypoint().plannedAlt; }
                    else if (cpw.isStar)   { restrictionAltitude = TargetAircraft.FlightPlan.assignedApproach.ReturnFirstApproachWaypoint().plannedAlt; }
                    else                   {
                        int arrivalMinimum = TargetAircraft.FlightPlan.ReturnShelfAltFromApproach();
                        int planMinimum    = TargetAircraft.FlightPlan.shelfAltitide;
                        // Otherwise, the higher of the arrival shelf and the plan shelf is used,
                        // rounded to the nearest hundred.
                        restrictionAltitude = ExtensionMethods.RoundToNearestHundred(Mathf.Max(arrivalMinimum, planMinimum));
                    }
                }
            }

            // Whatever branch chose restrictionAltitude, it becomes the assigned altitude and the
            // last spoken altitude.
            af.SetAssignedAltitude(restrictionAltitude, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            af.lastSpokenAltitude = af.assignedAltitude;

            TextSpeakPhrase altTSP                  = StringUtilities.ReturnAltitudeDynamic(af.assignedAltitude, transAlt, region, out bool appendingAltimeter, false, useMetricAltitude);
            string         altVr                    = altTSP.text;
            // The raw altimeter text is kept for the info box before the field is overwritten on
            // the next line.
            string         altimTitle               = tsAltimeter.text;
            // The shared tsAltimeter field now holds either ", " plus the setting or nothing, so
            // the sentences below can concatenate it directly.
            tsAltimeter                             = appendingAltimeter ? new TextSpeakPhrase(", " + tsAltimeter.text, ", " + tsAltimeter.speak) : new TextSpeakPhrase(string.Empty);

            string aord = (region == Phraseology.FAA) ? "descend and maintain" : "descend to";
            string ordTitle = StringUtilities.CapitalizeFirstInSentence(aord);

            // ordTitle was captured before this switch, so the info box heading stays the plain
            // wording while the spoken instruction becomes "descend via STAR to".
            if (useRestrictions)
            {
                aord = "descend via STAR to";
                af.hasSpokenDescendViaStar = true;
            }

            // If the aircraft is not yet waiting for a ready-for-descent call, the fuller initial
            // instruction is used, whose info box data comes from ReturnInitialDescentInstruction;
            // otherwise only the altitude and altimeter items are shown.
            if (af.waitingCallReadyDescent == false)
            {
                (_, _, List<InfoBoxItemData.InfoBoxData> data) = ScriptCommon.ReturnInitialDescentInstruction(TargetAircraft, destAirport, tsRunway, commonData);

                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(   callsignText + ", " + aord + " " + altTSP.text + tsAltimeter.text + ".",
                                                    callsignSpoken + ", " + aord + " " + altTSP.speak + tsAltimeter.speak + ".");

                foreach (InfoBoxItemData.InfoBoxData infoBoxData in data)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxData.title, infoBoxData.info);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem(         ordTitle,            altTSP.text);
                if (appendingAltimeter)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(     altTitle,            altimTitle);
                }

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft,
                                                    commonData,
                                                    ScriptCommon.readback
                                                    );
                // The readback repeats the instruction with its first letter capitalized, the
                // altitude, the altimeter suffix if any, and the callsign.
                action.transmission.NewPhrase(    StringUtilities.CapitalizeFirstInSentence(aord) + " " + altTSP.text + tsAltimeter.text + ", " + callsignText + ".",
                                                        StringUtilities.CapitalizeFirstInSentence(aord) + " " + altTSP.speak + tsAltimeter.speak + ", " + callsignSpoken + ".");

                // VERIFY
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // The standalone evaluator requires the numeric altitude text; with restrictions,
                // "descend via star" and "via star" are added as exact keywords.
                evaluator.NewKeyword(altVr ?? "", KeywordParseRule.NumericExact);
                if (useRestrictions)
                {
                    evaluator.NewKeyword("descend via star", KeywordParseRule.Exact);
                    evaluator.NewKeyword("via star", KeywordParseRule.Exact);
                }
                evaluator.atcResponse.NewPhrase(   "Negative, " + aord + " " + altTSP.text,
                                                        "Negative, " + aord + " " + altTSP.speak);
            }
            else
            {
                // This title is taken from aord after the STAR substitution, so in this branch the
                // readback opens with "Descend via STAR to" when restrictions apply.
                string ordTitleICAO = StringUtilities.CapitalizeFirstInSentence(aord);

                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(   callsignText + ", " + aord + " " + altTSP.text + tsAltimeter.text + ".",
                                                        callsignSpoken + ", " + aord + " " + altTSP.speak + tsAltimeter.speak + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem(         ordTitle,            altTSP.text);
                if (appendingAltimeter)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(     altTitle,            altimTitle);
                }

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft,
                                                    commonData,
                                                    ScriptCommon.readback
                                                    );
                action.transmission.NewPhrase(    ordTitleICAO + " " + altTSP.text + tsAltimeter.text + ", " + callsignText + ".",
                                                        ordTitleICAO + " " + altTSP.speak + tsAltimeter.speak + ", " + callsignSpoken + ".");

                // VERIFY
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(altVr ?? "", KeywordParseRule.NumericExact);
                if (useRestrictions)
                {
                    evaluator.NewKeyword("descend via star", KeywordParseRule.Exact);
                    evaluator.NewKeyword("via star", KeywordParseRule.Exact);
                }
                evaluator.atcResponse.NewPhrase("Negative, " + aord + " " + altTSP.text,
                                                        "Negative, " + aord + " " + altTSP.speak);
            }
        }
        /// <summary>
        /// Builds the FAA descend-via clearance for a STAR with restrictions: the instruction names
        /// the STAR, the runway and the altimeter but no altitude, and the readback is checked for
        /// descend/via words and for the runway.
        /// </summary>
        private void DescendStarWithRestrictionsFAA(ref Script script)
        {
            StringBuilder sb = new();
            StringBuilder sbSpoken = new();
            List<InfoBoxItemData.InfoBoxData> data = new();

            TextSpeakPhrase starName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;

            // Assign Altitude
            int lowestAlt = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();

            // This is fallback, ideally we have found an approach path to assign the descent instructions
            if (lowestAlt != -1)
            {
                // The lowest STAR restriction becomes the assigned altitude when one exists; a -1
                // result leaves the assigned altitude unchanged.
                TargetAircraft.AircraftStateFlags.SetAssignedAltitude(lowestAlt, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            }

            // This flag records that descend-via wording has been issued, as DescendStarICAO does
            // for its restricted case.
            TargetAircraft.AircraftStateFlags.hasSpokenDescendViaStar = true;
            // DESCEND directive

            sb.Append       ("descend via "         +   starName.text + " arrival");
            // The text and speech forms are built in parallel from the STAR name's text and spoken
            // forms, e.g. "descend via" + name + " arrival".
            sbSpoken.Append  ("descend via "         +   starName.speak + " arrival");

            data.Add(new InfoBoxItemData.InfoBoxData("Descend Via", starName.text ?? ""));

            
            // The directive pair is reused in the ATC call, in both readbacks and as the
            // evaluator's ATC response.
            TextSpeakPhrase runwayDirective = new TextSpeakPhrase(sb.ToString(), sbSpoken.ToString());

            atcComm = script.NewAtcCommunication(false);
            // tsAltimeter still holds the unprefixed METAR phrase on this path, so the template
            // adds the comma itself.
            atcComm.transmission.NewPhrase(   $"{callsignText}, {runwayDirective.text}, runway {tsRunway.text}, {tsAltimeter.text}.",
                                                    $"{callsignSpoken}, {runwayDirective.speak}, runway {tsRunway.speak}, {tsAltimeter.speak}.");

            foreach (InfoBoxItemData.InfoBoxData infoBoxData in data)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxData.title, infoBoxData.info);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem(     "Landing Runway",   tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle,                tsAltimeter.text);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(targetAircraft:                    TargetAircraft,
                                                  commonData:                      commonData,
                                                  readbackMapEntry:                 ScriptCommon.readback
                                                  );
            // As in the other FAA builders, an "Alright" variant is added with probability 1/5
            // only when comms are not busy.
            if (ControllerAI.AreCommsBusy() == false)
            {
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(runwayDirective.text) + ", runway " + tsRunway.text + ", " + tsAltimeter.text + ", " + callsignText + ".",
                                                        runwayDirective.speak + ", runway " + tsRunway.speak + ", " + tsAltimeter.speak + ", " + callsignSpoken + ".");

                if (Random.Range(0, 5) == 0)
                {
                    action.transmission.NewPhrase("Alright, " + runwayDirective.text + ", runway " + tsRunway.text + ", " + tsAltimeter.text + ", " + callsignText + ".",
                                                            "Alright, " + runwayDirective.speak + ", runway " + tsRunway.speak + ", " + tsAltimeter.speak + ", " + callsignSpoken + ".");
                }
            }
            else
            {
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(runwayDirective.text) + ", runway " + tsRunway.text + ", " + tsAltimeter.text + ", " + callsignText + ".",
                                                        runwayDirective.speak + ", runway " + tsRunway.speak + ", " + tsAltimeter.speak + ", " + callsignSpoken + ".");
            }

            // Any one of the listed words counts as a descend-via readback; the joined evaluator
            // answers with the full directive.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("descend via", KeywordParseRule.Exact);
            evaluator.NewKeyword("descend", KeywordParseRule.Exact);
            evaluator.NewKeyword("descent", KeywordParseRule.Exact);
            evaluator.NewKeyword("descending", KeywordParseRule.Exact);
            evaluator.NewKeyword("via", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(runwayDirective.text ?? "", runwayDirective.speak ?? "");


            // SPOKESPERSON Aircraft readback of runway needs to use abbreviated phonetics to avoid misinterpreation
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The runway is checked separately with RunwayExact against the spoken runway, so a
            // readback can pass the descent check and still miss the runway.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("runway " + tsRunway.text, "runway " + tsRunway.speak);
        }

        /// <summary>
        /// Builds the FAA clearance for a STAR without restrictions: it recomputes altitudes along
        /// the STAR from the approach shelf and the current altitude, picks the next planned
        /// altitude, and clears the aircraft via the STAR after its current or first STAR waypoint
        /// at pilot's discretion.
        /// </summary>
        private void DescendStarNoRestrictionsFAA(ref Script script)
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            int aircraftAltitude         = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);

            // The shelf is the approach's highest planned altitude in its path, computed relative
            // to the current altitude, and it also serves as the lower bound of the assigned
            // altitude below.
            int shelfAlt                 = TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(aircraftAltitude);

            WaypointPath starPath             = TargetAircraft.FlightPlan.assignedStar.Path;
            // The STAR path's planned altitudes are rewritten between the current altitude and the
            // shelf, including the approach, which is why the cached complete path must be
            // invalidated next.
            starPath.CalculateAltitudesOnPath(shelfAlt, aircraftAltitude, shelfAlt, andApproach: true);
            // IMPORTANT: Invalidate complete path, since we have just made alterations to star
            TargetAircraft.FlightPlan.InvalidateCompletePath();

            Waypoint cpw                 = TargetAircraft.WaypointPath.CurrentWaypoint;
            string cpwId                 = cpw.nameId;
            // The STAR path index is moved to the aircraft's current waypoint, so the search for
            // the next planned altitude starts from there.
            starPath.SetIndexFromSampleId(cpwId);
            TextSpeakPhrase starName     = TargetAircraft.FlightPlan.assignedStar.ProcedureName;

            Waypoint previousWaypoint;
            // The "after" point is the current waypoint when already on the STAR, otherwise the
            // STAR's first waypoint.
            if (cpw.isStar) { previousWaypoint = cpw; }
            else            { previousWaypoint = TargetAircraft.FlightPlan.assignedStar.ReturnFirstWaypointInProcedure(); }

            Waypoint planWaypoint        = starPath.ReturnNextWaypointWithPlannedAlt(aircraftAltitude, false, true);

            // The next planned altitude is rounded to thousands and floored at the shelf. Example:
            // planned 7400 rounds to 7000, and a shelf of 8000 makes it 8000.
            int nextAltitude            = ExtensionMethods.RoundToNearestThousand(planWaypoint.plannedAlt);
            nextAltitude = Mathf.Max(nextAltitude, shelfAlt);

            // Assign and update current on flags
            af.SetAssignedAltitude(nextAltitude, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            af.lastSpokenAltitude               = af.assignedAltitude;
            // The waypoint that produced the altitude is recorded on the flags as the cleared
            // descent waypoint.
            af.clearedDescentWaypointId         = planWaypoint.nameId;

            TextSpeakPhrase atAlt               = StringUtilities.ReturnAltitudeDynamic(af.assignedAltitude, transAlt, region, out bool appendedAltimeter, false, useMetricAltitude);
            // This method is reached only from the FAA branch of GenerateScript, so the
            // pilot's-discretion wording is the one used here.
            string aord                         = (region == Phraseology.FAA) ? "descend at pilot's discretion, maintain" : "descend to";
            // Example text: "after" + waypoint id + ", cleared via" + STAR name + ", descend at
            // pilot's discretion, maintain" + altitude; the speech form uses the waypoint's spoken
            // name.
            TextSpeakPhrase descendVia          = new TextSpeakPhrase("after " + previousWaypoint.nameId + ", cleared via " + starName.text + ", " + aord + " " + atAlt.text,
                                                            "after " + previousWaypoint.nameSpoken + ", cleared via " + starName.speak + ", " + aord + " " + atAlt.speak);

            string aordTitle                    = (region == Phraseology.FAA) ? "At and Maintain" : "At Altitude";
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(    callsignText + ", " + descendVia.text + ", " + tsAltimeter.text + ".",
                                                    callsignSpoken + ", " + descendVia.speak + ", " + tsAltimeter.speak + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem(     "Cleared Via",      starName.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(     aordTitle,          atAlt.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(     "Landing Runway",   tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(     altTitle,           tsAltimeter.text);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(targetAircraft:    TargetAircraft,
                                                commonData:  commonData,
                                                ScriptCommon.readback
                                              );
            // Same busy-comms rule as the other FAA builders, with a 1/5 chance of adding the
            // "Alright" variant.
            if (ControllerAI.AreCommsBusy() == false)
            {
                action.transmission.NewPhrase(    StringUtilities.CapitalizeFirstInSentence(descendVia.text) + ", " + tsAltimeter.text + ", " + callsignText + ".",
                                                        StringUtilities.CapitalizeFirstInSentence(descendVia.speak) + ", " + tsAltimeter.speak + ", " + callsignSpoken + ".");

                if (Random.Range(0, 5) == 0)
                {
                    action.transmission.NewPhrase("Alright, " + descendVia.text + ", " + tsAltimeter.text + ", " + callsignText + ".",
                                                            "Alright, " + descendVia.speak + ", " + tsAltimeter.speak + ", " + callsignSpoken + ".");
                }
            }
            else
            {
                action.transmission.NewPhrase(    StringUtilities.CapitalizeFirstInSentence(descendVia.text) + ", " + tsAltimeter.text + ", " + callsignText + ".",
                                                        StringUtilities.CapitalizeFirstInSentence(descendVia.speak) + ", " + tsAltimeter.speak + ", " + callsignSpoken + ".");
            }

            // Only the altitude text is required in the readback; on a mismatch the ATC response
            // repeats the whole clearance.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(atAlt.text ?? "", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(descendVia.text ?? "", descendVia.speak ?? "");
        }
        #endregion
    }
}
