/*
 * Issues a takeoff clearance to the target aircraft as a script holding a controller transmission
 * and a pilot readback. GenerateScript looks up the assigned runway and gathers the wind, a
 * no-delay phrase when arrival traffic is close, and a wake turbulence caution, storing them in
 * fields. It then hands off to one of three private builders. The choice depends on whether the
 * flight plan's SID is an RNav procedure, whether the runway has a parallel, and whether the
 * region uses ICAO phraseology. The builders read those fields, so they only make sense after
 * GenerateScript has filled them. Completing the script marks the aircraft as cleared for takeoff.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public class TakeoffClearanceScript : ScriptGenerator
    {
        // readback info
        private string commName;
        private string wind;
        private string clearedForTakeoffAtc;
        private string clearedForTakeoffPilot;
        private string cautionWakeTurbulence;
        private bool isCommand;
        private TextSpeakPhrase tsRunway;
        private CommonData commonData;
        /// <summary>
        /// Wake category of the last aircraft to use the runway. It is compared with this
        /// aircraft's own category to decide whether to add the wake caution.
        /// </summary>
        private AircraftData.WakeDesignation lastWakeOnRunway;

        public TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway) : base(
            targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.lastWakeOnRunway = lastWakeOnRunway;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;

            AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;
            ProcedureRoute assignedSid = TargetAircraft.FlightPlan.assignedSid;
            string assignedRunway = TargetAircraft.AircraftStateFlags.assignedRunway;

            // An unknown assigned runway returns an empty script with no completion callback, so
            // no clearance is given and hasTakeoffClearance is not set.
            if (!ControllerAI.Airport.runwaysById.TryGetValue(assignedRunway, out RunwayDetails runwayDetails))
            {
                return new Script(null);
            }

            bool hasParallel = runwayDetails.hasParallel;
            bool hasSid = TargetAircraft.FlightPlan.planHasSid;
            // Both flags require a SID of RNav type. A missing SID, or any other SID type, leaves
            // both false and falls through to NoSidOrOther, which builds a heading instruction
            // instead.
            bool hasParallelRunway = hasSid && assignedSid.Type == ProcedureRoute.ProcedureType.RNav && hasParallel;
            bool noParallelRunway = hasSid && assignedSid.Type == ProcedureRoute.ProcedureType.RNav && !hasParallel;
            commName = ControllerAI.CommDetails.commName;
            wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // A non-empty wind string W becomes "W, " so it can sit directly in front of the next
            // phrase element. With no wind, nothing is inserted.
            wind = string.IsNullOrEmpty(wind) ? string.Empty : wind + ", ";

            // create list of instructions based on situation
            (Aircraft aircraft, int mileage) = ControllerAI.Airport.airportInstance.RunwayController.ReturnClosestIncomingAircraft(assignedRunway);

            Phraseology region = ControllerAI.Region;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);

            // check for CFTO ASAP
            if (aircraft && mileage < 8 && mileage > 0)
            {
                // The no-delay branch needs an incoming aircraft whose integer mileage is from 1
                // to 7. Setting noDelayTakeoff here changes the aircraft's state as soon as the
                // script is generated, before any readback.
                aircraftStateFlags.noDelayTakeoff = true;
                
                // Random.Range with integer bounds excludes the upper bound, so "keep it rolling"
                // comes up about one time in three and "no delay" the rest of the time.
                string asap = Random.Range(0, 3) == 0 ? "keep it rolling" : "no delay";
                // For traffic at 5 miles, the controller says "cleared for takeoff, traffic 5 mile
                // final, no delay" while the pilot reads back only "cleared for takeoff, no
                // delay".
                clearedForTakeoffAtc = $"cleared for takeoff, traffic {mileage} mile final, {asap}";
                clearedForTakeoffPilot = $"cleared for takeoff, {asap}";
            }
            else
            {
                clearedForTakeoffAtc = "cleared for takeoff";
                clearedForTakeoffPilot = "cleared for takeoff";
            }

            // add caution wake turbulence
            AircraftData.WakeDesignation currentIdeTurb = TargetAircraft.AircraftData.AirframeWakeType;
            // The caution is added only when the last wake designation ranks above this aircraft's
            // own in the enum's ordering; an equal or lower one adds nothing. The caution text
            // starts with a space because it is appended after the clearance's closing full stop.
            cautionWakeTurbulence = lastWakeOnRunway > currentIdeTurb
                ? " Caution wake turbulence."
                : string.Empty;

            // script
            Script script = new Script(OnScriptComplete);
            
            // For a player aircraft whose call was not already a command, an evaluator
            // communication goes first, and its pushScriptOnStart is a callsign-verification
            // script that holds this generator. isCommand is set beforehand, so if this same
            // instance generates again it skips this step and does not push another verification.
            if (TargetAircraft.IsPlayer && !isCommand)
            {
                EvaluatorCommunication evaluator = script.NewEvaluatorCommunication(true);
                isCommand = true;
                ScriptGenerator gs = this;
                var scriptText = new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
                evaluator.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, gs, scriptText);
            }

            if (noParallelRunway)
            {
                RNavNoParallel(ref script);
            }
            else if (hasParallelRunway)
            {
                // With a parallel runway, only ICAO phraseology names the first SID waypoint;
                // other regions get the plain runway clearance.
                if (region == Phraseology.ICAO)
                {
                    RNavWithParallel(ref script);
                }
                else
                {
                    RNavNoParallel(ref script);
                }
            }
            else
            {
                NoSidOrOther(ref script);
            }

            return script;
        }

        private void NoSidOrOther(ref Script script)
        {
            // With one waypoint or none in the path, the departure setup helper is run for the
            // departure airport before the first waypoint is read.
            if (TargetAircraft.WaypointPath.Waypoints.Count <= 1)
            {
                Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(TargetAircraft.FlightPlan.planDepartureIcao);
                FlightPlanningUtilities.main.SetupDepartureRegeneration(departureAirport, TargetAircraft, false);
            }
        
            Waypoint wp = TargetAircraft.WaypointPath.ReturnFirstWaypointInPath();
            // If there is no usable waypoint, the method returns without adding any communication,
            // so the script holds at most the callsign-verification step.
            if (wp.Equals(Waypoint.invalidWaypoint) || wp.worldPos == null)
            {
                return;
            }
        
            // When the path starts on the runway, the second waypoint gives the direction to fly.
            // A path holding only the runway ends generation here.
            if (wp.isRunway)
            {
                // probably through next waypoint
                if (TargetAircraft.WaypointPath.Waypoints.Count < 2)
                {
                    return;
                }

                wp = TargetAircraft.WaypointPath.Waypoints[1];
                if (wp.worldPos == null)
                {
                    return;
                }
            }

            Vector3 aircraftPosition = TargetAircraft.WorldPosition.Position;
        
            // The magnetic bearing from the aircraft to the waypoint is rounded to an integer and
            // then passed through RoundToNearestTen.
            int heading = Mathf.RoundToInt(PositionUtilities.ReturnBearingToPosition(wp.worldPos.Position, aircraftPosition, TargetAircraft.ReturnMagneticDeclination())).RoundToNearestTen();
            
            // convert bearing into speak format
            string headingInString = heading.ToString("000");
            // Formatting pads to three digits, so 90 becomes "090". A result of 0 is spoken as
            // "360" rather than as zero.
            if (headingInString == "000") headingInString = "360";

            // determine runway direction, see if heading is +- 80 of that
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            
            if (!ControllerAI.Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails rd))
            {
                return;
            }
            
            // The start position takes the assigned extended threshold into account; the end
            // position minus the start gives the runway's direction vector.
            Vector3 runwayStartpos = rd.ReturnStartPos(ControllerAI.CommonData.PlayerData, TargetAircraft.AircraftStateFlags.assignedExtendedThreshold);
            Vector3 runwayEndpos = rd.ReturnEndPos(ControllerAI.CommonData.PlayerData);
            
            Vector3 runwayDirection = (runwayEndpos - runwayStartpos).normalized;

            string direction;
            // When the helper classes the heading as Centre relative to the runway direction, the
            // aircraft is told to fly runway heading. Any other result gives the explicit
            // three-digit heading.
            if (PositionUtilities.ReturnLeftRightFromBearing(heading, runwayDirection, true) ==
                PositionUtilities.LeftRight.Centre)
            {
                direction = "fly runway heading";
            }
            else
            {
                direction = "fly heading " + headingInString;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {commName}, {wind}{direction}, runway {tsRunway.text}, {clearedForTakeoffAtc}." + cautionWakeTurbulence,
                $"{callsignSpoken},{commName}, {wind}{direction}, runway {tsRunway.speak}, {clearedForTakeoffAtc}." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            
            pilotComm = script.NewPilotCommunication();

            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true);
            action.transmission.NewPhrase(
                $"{StringUtilities.CapitalizeFirstInSentence(direction)}, runway {tsRunway.text}, {clearedForTakeoffPilot}, {callsignText}.",
                $"{StringUtilities.CapitalizeFirstInSentence(direction)}, runway {tsRunway.speak}, {clearedForTakeoffPilot}, {callsignSpoken}.");
            // A standalone evaluator that requires the runway as an exact keyword in the readback.
            // Its atcResponse is the controller's "NO!" correction, which repeats the clearance
            // and the runway.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                $"NO! {callsignText} {clearedForTakeoffAtc} runway {tsRunway.text}!", $"NO! {callsignSpoken} {clearedForTakeoffAtc} runway {tsRunway.speak}!");
        }

        private void RNavWithParallel(ref Script script)
        {
            // The initial waypoint comes from the assigned SID: the text uses its id and the
            // speech uses its spoken name.
            string initialWaypoint = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure().nameId;
            string initialWaypointSpeak = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure().nameSpoken;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {commName}, {wind}RNAV to {initialWaypoint}, runway {tsRunway.text}, {clearedForTakeoffAtc}." + cautionWakeTurbulence,
                $"{callsignSpoken},{commName}, {wind}RNAV to {initialWaypointSpeak}, runway {tsRunway.speak}, {clearedForTakeoffAtc}." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);

            pilotComm = script.NewPilotCommunication();

            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true);
            action.transmission.NewPhrase(
                $"Runway {tsRunway.text}, RNAV to {initialWaypoint}, {clearedForTakeoffPilot}, {callsignText}.",
                $"Runway {tsRunway.speak}, RNAV to {initialWaypointSpeak}, {clearedForTakeoffPilot}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                $"NO! {callsignText} {clearedForTakeoffAtc} runway {tsRunway.text}!", $"NO! {callsignSpoken} {clearedForTakeoffAtc} runway {tsRunway.speak}!");
        }

        /// <summary>
        /// Used for RNav SIDs without a parallel runway, and for non-ICAO regions with one. It
        /// gives no heading or waypoint, only the wind, runway and clearance.
        /// </summary>
        private void RNavNoParallel(ref Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {commName}, {wind}runway {tsRunway.text}, {clearedForTakeoffAtc}." + cautionWakeTurbulence,
                $"{callsignSpoken},{commName}, {wind}runway {tsRunway.speak}, {clearedForTakeoffAtc}." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);

            pilotComm = script.NewPilotCommunication();

            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true);
            action.transmission.NewPhrase(
                $"Runway {tsRunway.text}, {clearedForTakeoffPilot}, {callsignText}.", $"Runway {tsRunway.speak}, {clearedForTakeoffPilot}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                $"NO! {callsignText} {clearedForTakeoffAtc} runway {tsRunway.text}!", $"NO! {callsignSpoken} {clearedForTakeoffAtc} runway {tsRunway.speak}!");
        }

        /// <summary>
        /// Runs as the completion callback passed to the Script constructor in GenerateScript. The
        /// early empty script has no callback, so this never runs for it.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.hasTakeoffClearance = true;
        }
    }
}
