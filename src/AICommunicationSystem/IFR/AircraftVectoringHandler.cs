/*
 * Runs the per-aircraft vectoring state machine, with player aircraft first, and returns the first
 * script any aircraft produces. It only acts on airborne, handleable aircraft that have both a
 * current and a last vector instruction. Such an aircraft must not have called the field in sight,
 * been given a localizer intercept, or been cleared to the IF or IAF unless it is flying vectors
 * between legs. Depending on the waypoint, it issues a leaving-fix call on entering a manual turn
 * leg, or a cleared-direct for a course-to-fix between vector legs. Otherwise it ticks the current
 * instruction and then issues either a vector script for pending heading, altitude or speed
 * changes, or a cleared-direct back to the fix. lastVectorInstruction is refreshed from the
 * current one each time a vector script is issued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/Tower/Aircraft Vectoring Handler")]
    public class AircraftVectoringHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft)
            OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // OrderByDescending on a bool puts true first, so the player is considered before AI
            // traffic; ToList works on a sorted copy of the list.
            var controlledAircraftList = atcAI.IFR_ControlledAircraft.OrderByDescending(x => x.IsPlayer).ToList();
            for (int i = 0; i < controlledAircraftList.Count; i++)
            {
                var aircraft = controlledAircraftList[i];
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                {
                    continue;
                }

                // Privitize references to the current waypoint and state flags
                var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                var stateFlags = aircraft.AircraftStateFlags;

                // Uses the airport's own metric flag when the controller has an airport; otherwise
                // the area code decides, with a leading "Z" meaning metric. The build's metric
                // switch must also be on.
                bool doesRegionUseMetricAltitude = atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z");
                bool bltEnabled = atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                bool useMetric = doesRegionUseMetricAltitude && bltEnabled;

                // Try handle the current waypoint behavior first
                var currentVectorInstruction = stateFlags.currentVectorInstruction;
                var lastVectorInstruction = stateFlags.lastVectorInstruction;
                // Both instruction objects are needed: the last one is passed to OnTick and is
                // later overwritten with a copy of the current one.
                if (currentVectorInstruction != null && lastVectorInstruction != null)
                {
                    var lastWaypoint = aircraft.WaypointPath.LastWaypoint;
                    bool isAValidVector = !currentWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                          currentWaypoint.isVectorBetweenLegs;
                    bool isBValidVector = !lastWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                          lastWaypoint.isVectorBetweenLegs;

                    // Counts as between vector legs only when both the current and the last
                    // waypoint are valid and both carry the between-legs flag.
                    bool hasVectorsBetweenLegs = isAValidVector && isBValidVector;
                    // Between-legs vectoring lets vectoring continue even after an IF or IAF
                    // clearance; without it, either clearance stops vectoring.
                    if (!aircraft.AircraftData.IsOnGround &&
                        (!stateFlags.isClearedIf || hasVectorsBetweenLegs) &&
                        (!stateFlags.isClearedIaf || hasVectorsBetweenLegs) &&
                        !stateFlags.calledFieldInSight &&
                        !currentVectorInstruction.GaveInterceptLocalizer)
                    {
                        // dont vector for ILS close to runway
                        if (!lastWaypoint.Equals(Waypoint.invalidWaypoint) && lastWaypoint.isFinal)
                        {
                            // On a final leg, any approach type other than visual skips this
                            // aircraft entirely for this tick.
                            var destinationAirport = aircraft.ReturnDestAirport();
                            var procedure = aircraft.ReturnApproachType(destinationAirport,
                                stateFlags.assignedRunway);
                            if (procedure != Airport.ApproachType.Visual)
                            {
                                continue;
                            }
                        }

                        // Entering a manual turn leg within 2 miles of its fix: the instruction is
                        // reset and the entry latched, so the leaving-fix call is made only once.
                        if (!currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isManualLeg &&
                            !stateFlags.hasEnteredManualTurnLeg
                            && aircraft.WaypointPath.ReturnDistanceToCurrentMiles(aircraft.WorldPosition) < 2)
                        {
                            currentVectorInstruction.ResetInstruction();
                            stateFlags.hasEnteredManualTurnLeg = true;
                            var instruction = new LeavingFixInstructionScript(aircraft, atcAI, isProxy);
                            return (true, instruction, aircraft);
                        }

                        // A course-to-fix between vector legs gets one cleared-direct per fix. If
                        // clearedDirectWaypointId already names this fix, nothing more happens for
                        // this aircraft this tick.
                        if (hasVectorsBetweenLegs && currentWaypoint.isCourseToFix) {
                            if (!(!String.IsNullOrEmpty(stateFlags.clearedDirectWaypointId) && stateFlags.clearedDirectWaypointId == currentWaypoint.nameId)) { 
                            // Covers a Course-to-fix Extension to a Waypoint 
                                        
                                TextSpeakPhrase fixName = new TextSpeakPhrase(currentWaypoint.nameId, currentWaypoint.nameSpoken);
                                TextSpeakPhrase constraint = new TextSpeakPhrase();
                                if (currentWaypoint.HasAltRestriction) {
                                    // The origin transition altitude is parsed as an integer and
                                    // used only to word the altitude restriction.
                                    int transitionAlt = Int32.Parse(aircraft.FlightPlan.planOriginTransitionAltitude);
                                    constraint = StringUtilities.GetFormattedAltRestriction(fixName, currentWaypoint.altitudeRestrictionType, currentWaypoint.altRestrictionLower, currentWaypoint.altRestrictionUpper, transitionAlt, atcAI.Region, useMetric);
                                }
                                var script = new ClearedDirectScript(aircraft, atcAI, isProxy, fixName, constraint, false);
                                script.SetTryHandleAsCPDLC();

                                // advance the aircraft in the flight plan, but dont clear any vector instructions!
                                aircraft.WaypointPath.AdvanceIndex();
                                // force the aircraft to do a course to fix then

                                // clear various vector flags
                                stateFlags.hasEnteredVectorBetweenLegs = false;
                                // The vector-entry flags are reset so the next between-legs
                                // segment is entered fresh. Recording the fix id stops this branch
                                // from repeating for the same fix.
                                stateFlags.hasEnteredManualTurnLeg = false;
                                stateFlags.wasInVectorInstruction = false;
                                stateFlags.clearedDirectWaypointId = currentWaypoint.nameId;

                                if (stateFlags.currentVectorInstruction != null) {
                                    // clear any existing vector instructions, but do not dump the flight plan
                                    stateFlags.currentVectorInstruction.ResetInstruction();
                                } 
                                
                                return (true, script, aircraft);
                            }
                        }
                        else {
                            // True only on the tick the aircraft first enters a between-legs
                            // segment, and passed on to the vector script.
                            bool hasEnteredVectorWaypoint = false;
                            // The instruction is reset once, on entry to the segment, and the
                            // entry is latched by hasEnteredVectorBetweenLegs.
                            if (hasVectorsBetweenLegs && !stateFlags.hasEnteredVectorBetweenLegs)
                            {
                                currentVectorInstruction.ResetInstruction();
                                stateFlags.hasEnteredVectorBetweenLegs = true;
                                hasEnteredVectorWaypoint = true;
                            }
    
                            // Process the inbound state
                            stateFlags.currentVectorInstruction.OnTick(lastVectorInstruction);
    
                            // Mediate the updated state to the UI
                            currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                            // The waypoints and the between-legs test are re-read after OnTick, so
                            // everything below uses the path state left by the tick.
                            lastWaypoint = aircraft.WaypointPath.LastWaypoint;
                            
                            isAValidVector = !currentWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                             currentWaypoint.isVectorBetweenLegs;
                            isBValidVector = !lastWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                             lastWaypoint.isVectorBetweenLegs;
                            hasVectorsBetweenLegs = isAValidVector && isBValidVector;

                            bool shouldIssueInstructions = true;
                            if (stateFlags.waitingCallReadyDescent && !stateFlags.hasDescentInstruction)
                            {
                                // While a ready-for-descent call is awaited and no descent has
                                // been given, no vector or direct instructions are issued.
                                shouldIssueInstructions = false;
                            }
                            
                            if (shouldIssueInstructions)
                            {
                                // A vector pointing straight ahead does not count as a pending
                                // heading change. Only a turn, an altitude change or a speed
                                // change makes the instruction pending.
                                bool isFrontVector = currentVectorInstruction.HasVectorInstruction &&
                                                     currentVectorInstruction.VectorLR == PositionUtilities.LeftRight.Front;
                                bool hasPendingInstruction = (currentVectorInstruction.HasVectorInstruction && !isFrontVector) ||
                                                             currentVectorInstruction.HasAltInstruction ||
                                                             currentVectorInstruction.HasSpeedInstruction;

                                if (!hasPendingInstruction)
                                {
                                    TextSpeakPhrase fixName = new TextSpeakPhrase(currentWaypoint.nameId, currentWaypoint.nameSpoken);
                                    TextSpeakPhrase constraint = new TextSpeakPhrase();
                                    if (currentWaypoint.HasAltRestriction) {
                                        int transitionAlt = Int32.Parse(aircraft.FlightPlan.planOriginTransitionAltitude);
                                        Phraseology region = atcAI.Region;
                                        constraint = StringUtilities.GetFormattedAltRestriction(fixName, currentWaypoint.altitudeRestrictionType, currentWaypoint.altRestrictionLower, currentWaypoint.altRestrictionUpper, transitionAlt, region, useMetric);
                                    }

                                    // A vector to the IF between legs is excluded from the
                                    // direct-to-fix shortcut.
                                    bool isVectorToIf = hasVectorsBetweenLegs && currentWaypoint.isIF;
                                    // VectorHeading -1 means no heading is assigned, so a direct
                                    // is only considered while an actual vector heading is being
                                    // flown.
                                    bool shouldProceedDirect = stateFlags.currentVectorInstruction.IsInVectorSegment &&
                                                               currentWaypoint.isInFlightPlan &&
                                                               stateFlags.currentVectorInstruction.VectorHeading != -1 &&
                                                               !isVectorToIf;
                                    bool alreadyClearedDirect = !String.IsNullOrEmpty(stateFlags.clearedDirectWaypointId) &&
                                                                stateFlags.clearedDirectWaypointId == currentWaypoint.nameId;

                                    // Special proceeding direct to vector fix, then proceeding direct back to course to fix
                                    if (shouldProceedDirect && !alreadyClearedDirect)
                                    {
                                        int instructionHeading = (stateFlags.currentVectorInstruction.VectorHeading);
                                        int currentHeading = Mathf.RoundToInt(aircraft.AircraftData.HeadingTrue);
    
                                        // The direct clearance is issued only once the rounded
                                        // true heading is within 15 of the assigned vector
                                        // heading.
                                        if (PositionUtilities.ValueWithinBearing(instructionHeading, currentHeading, 15))
                                        {
                                            // The flight plan is dumped only for traffic-tracking
                                            // or departure-vector waypoints.
                                            bool shouldDumpFlightPlan = currentWaypoint.isTrafficTrackingWaypoint || currentWaypoint.isDepartureVector;
                                            var script = new ClearedDirectScript(aircraft, atcAI, isProxy, fixName, constraint, shouldDumpFlightPlan);
                                            script.SetTryHandleAsCPDLC();
                                            stateFlags.hasEnteredVectorBetweenLegs = false;
                                            stateFlags.hasEnteredManualTurnLeg = false;
                                            stateFlags.wasInVectorInstruction = false;
                                            // The phrase text is stored, and alreadyClearedDirect
                                            // later compares it with the waypoint's nameId.
                                            stateFlags.clearedDirectWaypointId = fixName.text;
                                            return (true, script, aircraft);
                                        }
                                    }

                                    // edge case for having to dump vector inbetween legs for non straight legs
                                    if (!stateFlags.currentVectorInstruction.IsInVectorSegment &&
                                        stateFlags.wasInVectorInstruction)
                                    {
                                        // When the vector segment has ended after a vector
                                        // instruction was flown, the flag is cleared first, so
                                        // this recovery is tried once. A direct is issued only for
                                        // a named fix while not on approach.
                                        stateFlags.wasInVectorInstruction = false;
                                        if (!String.IsNullOrEmpty(currentWaypoint.nameId) && !stateFlags.isOnApproach)
                                        {
                                            bool shouldDumpFlightrPlan = currentWaypoint.isTrafficTrackingWaypoint || currentWaypoint.isDepartureVector;
                                            var script = new ClearedDirectScript(aircraft, atcAI, isProxy, fixName, constraint, shouldDumpFlightrPlan);
                                            script.SetTryHandleAsCPDLC();
                                            stateFlags.hasEnteredVectorBetweenLegs = false;
                                            stateFlags.hasEnteredManualTurnLeg = false;
                                            stateFlags.clearedDirectWaypointId = fixName.text;
                                            return (true, script, aircraft);
                                        }
                                    }
                                }
                                else
                                {
                                    // issue a script controlling the instruction
                                    bool hasEnteredVectorSegment = !stateFlags.hasEnteredVectorBetweenLegs;
                                    // All three leading flags are true when the aircraft has not
                                    // yet entered a between-legs segment.
                                    var script = new VectorInstructionScript(aircraft, atcAI, isProxy, 
                                        hasEnteredVectorSegment,
                                        hasEnteredVectorSegment,
                                        hasEnteredVectorSegment,
                                        hasEnteredVectorWaypoint,
                                        false);
                                    // Marking the vector instruction lets the end-of-segment
                                    // recovery above fire once the segment finishes.
                                    stateFlags.wasInVectorInstruction = true;
                                    // must do after script alloc
                                    lastVectorInstruction.CopyInstruction(currentVectorInstruction);
                                    return (true, script, aircraft);
                                }
                            }
                        }
                    }
                }
            }


            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            // This task offers no player request actions.
            return null;
        }
    }
}
