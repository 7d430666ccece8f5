/*
 * Keeps each IFR-controlled aircraft's waypoint path in step with its flight plan and state flags,
 * and always returns false with no script, so its work shows only as changes to paths and flags.
 * For each aircraft it latches STAR entry and re-runs flight-path assignment. It then pushes STAR
 * or approach waypoints back in once the path runs dry after a descent or approach instruction.
 * Once near top of descent, or at the plan's last route fix before descent, it regenerates the
 * destination plan. After that, a pending go-around takes over the path for that tick; otherwise
 * the path is advanced once the current segment is complete or within three miles of its end. The
 * flags set here act as one-shot latches: the code only ever sets them true, so each reload or
 * replan happens at most once per aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/General/Aircraft Path Handler")]
    public class AircraftPathHandler : AITaskBase
    {
        // PURPOSE
        // Adjusts aircraft path when needed.
        // Determine if aircraft in fix / is in STAR.
        // If so, update last waypoint on arrival.

        public override (bool, ScriptGenerator, Aircraft)
            OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Index loop over the controller's live list. Aircraft whose destination ICAO is
            // missing from the airport table still get the STAR, cruise and safety-reload
            // handling, but skip everything from the destination lookup on.
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.IFR_ControlledAircraft[i];

                // Check if aircraft is in star
                bool currentWaypointIsValid = !aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint);
                // Each STAR test first rules out the invalid-waypoint sentinel, so an empty
                // current or last slot never counts as being in a STAR.
                bool currentWaypointIsStar = currentWaypointIsValid &&
                                             aircraft.WaypointPath.CurrentWaypoint.isStar;
                bool lastWaypointIsStar = !aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                          aircraft.WaypointPath.LastWaypoint.isStar;

                // Being on a STAR fix now or having just left one both set the flag, and nothing
                // here clears it again.
                if (currentWaypointIsStar || lastWaypointIsStar)
                {
                    aircraft.AircraftStateFlags.hasEnteredStar = true;
                }

                // Runs before the flags, path and plan are read below, so every check that follows
                // sees the state left after this assignment.
                FlightPlanningUtilities.TryAssignAircraftFlightPath(aircraft, false);

                var stateFlags = aircraft.AircraftStateFlags;
                var aircraftPath = aircraft.WaypointPath;
                var flightPlan = aircraft.FlightPlan;
                // With no route, the sentinel is used instead, which keeps hasBeenCleared false
                // and so disables the last-route-fix replanning trigger.
                var lastPointInPlan = aircraft.FlightPlan.planHasRoute
                    ? aircraft.FlightPlan.route.ReturnLastWaypointInPath()
                    : Waypoint.invalidWaypoint;

                // True only before any descent instruction, and only while both the plan's last
                // route point and the current waypoint are real waypoints.
                bool hasBeenCleared = !stateFlags.hasDescentInstruction &&
                                      !lastPointInPlan.Equals(Waypoint.invalidWaypoint) &&
                                      !aircraftPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint);
                
                var tod = aircraft.TopOfDescent;
                // Stays false when the aircraft has no top-of-descent point, leaving the
                // last-route-fix test as the only replanning trigger.
                bool hasHitTodConvention = false;
                if (tod != null)
                {
                    // The threshold is the region's TOD distance plus 30, compared with the miles
                    // between the TOD point and the aircraft's point along its path. With a TOD
                    // distance of 100, the check trips once that gap drops below 130.
                    float todRange = aircraft.ReturnTodDistance(atcAI.Region) + 30;
                    hasHitTodConvention =
                        TransformUtilities.WorldCoordDistanceMilesFloat(tod.worldCoord, aircraft.ReturnAircraftPointAlongPath()) <
                        todRange;
                }

                // Latches as soon as the aircraft sits on a valid route waypoint, or on any valid
                // waypoint when the plan has no route. Once latched, the player fallback below can
                // no longer fire.
                if (!stateFlags.safteyPathNotStartedAtCruise)
                {
                    if (currentWaypointIsValid &&
                        (aircraft.WaypointPath.CurrentWaypoint.isRoute || !aircraft.FlightPlan.planHasRoute))
                    {
                        stateFlags.safteyPathNotStartedAtCruise = true;
                    }
                }

                if (aircraft.IsPlayer)
                {
                    // Player fallback for a path that never started by cruise: the latch is set
                    // before advancing, so the path is pushed toward a known destination at most
                    // once.
                    if (stateFlags.hasReachedCruise && !stateFlags.safteyPathNotStartedAtCruise &&
                    !aircraft.WaypointPath.PathHasStarted && atcAI.CommonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
                    {
                        stateFlags.safteyPathNotStartedAtCruise = true;
                        var destAirport = atcAI.CommonData.AirportData.AirportsByIcao[aircraft.FlightPlan.planDestinationIcao];
                        FlightPlanningUtilities.main.AdvanceFlightPath(aircraftPath, aircraft, destAirport, atcAI.CommonData);
                    }
                }

                // The path has run out while the current waypoint is valid and belongs to neither
                // the route nor the STAR, so nothing is left to fly before the arrival.
                bool hasReachedStarSafetyLoadCondition = currentWaypointIsValid &&
                                                         !aircraftPath.CurrentWaypoint.isRoute &&
                                                         !aircraftPath.CurrentWaypoint.isStar &&
                                                         aircraftPath.PathComplete;

                // Did the 'lower in range' means there's no more 'path' but we need to push the star in afterward
                if ((stateFlags.hasDescentInstruction && !stateFlags.safteyLoadedApproach && !stateFlags.safteyLoadedDescent) && hasReachedStarSafetyLoadCondition)
                {
                    // Latched before repopulating so the reload happens once. The assigned STAR is
                    // preferred and the route is the fallback; with neither, only the flag
                    // changes.
                    stateFlags.safteyLoadedDescent = true;
                    if (flightPlan.planHasStar)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
                    } else if (flightPlan.planHasRoute)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.route.Waypoints, true);
                    }
                }

                // Unlike the STAR test, this one does not check for the invalid sentinel. It only
                // asks that the path be complete and that the current waypoint be neither STAR nor
                // approach.
                bool hasReachedApproachSafetyLoadCondition = !aircraftPath.CurrentWaypoint.isStar &&
                                                             !aircraftPath.CurrentWaypoint.isApproach &&
                                                             aircraftPath.PathComplete;

                // Did the 'lower in range' means there's no more 'path' but we need to push the approach in afterward
                if ((stateFlags.hasApproachInstruction && !stateFlags.safteyLoadedApproach) && hasReachedApproachSafetyLoadCondition)
                {
                    // Setting this also blocks the STAR reload above on later ticks, because that
                    // reload requires safteyLoadedApproach to be clear.
                    stateFlags.safteyLoadedApproach = true;
                    // POP THE APPROACH BACK IN
                    if (flightPlan.planHasApproach)
                    {
                        // The approach waypoints are preferred, and the STAR is the fallback when
                        // no approach is assigned.
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                    } else if (flightPlan.planHasStar)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
                    }
                }

                // Path stuff
                if (!atcAI.CommonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
                {
                    // Everything below needs the destination Airport object, so aircraft bound for
                    // unknown airports stop here.
                    continue;
                }

                var destinationAirport =
                    atcAI.CommonData.AirportData.AirportsByIcao[aircraft.FlightPlan.planDestinationIcao];

                // If the aircraft has completed the last waypoint
                if (!aircraft.AircraftStateFlags.finalDescentPathComplete)
                {
                    // Guarded by finalDescentPathComplete, so the destination plan is rebuilt
                    // once, on whichever trigger is hit first.
                    if (hasHitTodConvention || 
                        // if we hit where the tod actually should be
                        (hasBeenCleared &&
                         aircraftPath.CurrentWaypoint.isRoute &&
                         aircraftPath.CurrentWaypoint.nameId == lastPointInPlan.nameId)) 
                        // if we're at the last waypoint before the descent shit
                    {
                        // The runway-lock test reads this aircraft's own plan, so a locked runway
                        // stops reassignment only for that aircraft.
                        if (aircraft.FlightPlan != null && !aircraft.FlightPlan.lockRunwayAssignment)
                        {
                            aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData,
                                out bool runwayWasAssigned);
                        }
                        
                        // Runway validation runs first, so regeneration works from whatever
                        // destination runway the plan holds after it.
                        bool didPathBreakChange =
                            FlightPlanningUtilities.main.RegenerateDestinationPlan(destinationAirport, aircraft, atcAI.CommonData);
                        
                        // Overwritten on every replan with whether the regeneration reported a
                        // change.
                        aircraft.AircraftStateFlags.hasChangedDescent = didPathBreakChange;
                        
                        // Set whatever the regeneration result, so replanning is never retried for
                        // this aircraft.
                        aircraft.AircraftStateFlags.finalDescentPathComplete = true;
                        
                        if (aircraft.IsPlayer)
                        {
                            FlightPlanningUtilities.main.TryLockRunwayRegeneration(aircraft);
                        }
                    }
                }

                // A go-around preempts normal advancement for the tick on which its path is
                // loaded. On later ticks TryPushGoAround returns false and the go-around path is
                // advanced like any other.
                if (TryPushGoAround(aircraft, destinationAirport))
                {
                    continue;
                }

                // Advancing waits until the path reports its next part as complete.
                if (!aircraftPath.PathNextComplete)
                {
                    continue;
                }

                // Advances when the path is complete or when the distance to the segment end is
                // known (not -1) and at most 3 miles: 2.5 or 3.0 advances, 3.1 waits.
                if (aircraftPath.PathComplete || (aircraftPath.DistanceToSegmentEndMiles != -1 &&
                                                  !(aircraftPath.DistanceToSegmentEndMiles > 3f)))
                {
                    // If a leaving-STAR call is required, advancing waits until that call has been
                    // spoken.
                    if (!stateFlags.needsSpeakLeavingStar || stateFlags.hasSpokenLeavingStar)
                    {
                        // Only for player aircraft flying a route-only plan on a route waypoint
                        // that are not already cleared direct to the airport.
                        if (aircraft.IsPlayer && flightPlan.planHasRoute && !flightPlan.planHasStar && !stateFlags.isInClearedDirectToAirportSegment &&
                            aircraftPath.CurrentWaypoint.isRoute)
                        {
                            // Separate logic for when the player has a flight plan with a single waypoint (or two)
                            var planDestinationAirport = atcAI.CommonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];

                            float playerToDestinationDistMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                                aircraft.WorldPosition.worldCoord, planDestinationAirport.WorldCoord);
                            var defaultCenterCallDirect = aircraft.AircraftData.centerCallDirectMiles;

                            // Farther out than the aircraft's direct-call distance, the path is
                            // cleared and the aircraft flagged direct to the airport; e.g. 80
                            // miles out against a 60-mile setting. Closer in, it falls through to
                            // normal advancement.
                            if (playerToDestinationDistMiles > defaultCenterCallDirect)
                            {
                                stateFlags.isInClearedDirectToAirportSegment = true;
                                aircraftPath.ClearPath();
                                
                                EventLogger.Log(
                                    "[AircraftPathHandler] Setting direct to airport flag for single fix route.", true);
                                continue;
                            }
                        }

                        // Once the direct-to-airport flag is set, this handler never advances the
                        // path again.
                        if (!stateFlags.isInClearedDirectToAirportSegment)
                        {
                            FlightPlanningUtilities.main.AdvanceFlightPath(aircraftPath, aircraft,
                                destinationAirport, atcAI.CommonData);
                        }
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Loads the plan's go-around waypoints once, latched by isAssignedGoAroundPath, and
        /// returns true only on that loading call. It returns false for a null airport, when no
        /// go-around is flagged, or when the path is already assigned. For non-procedure
        /// approaches, every approach waypoint in the new path is marked as not in the flight plan.
        /// </summary>
        public static bool TryPushGoAround(Aircraft aircraft, Airport airport)
        {
            if (airport == null)
            {
                return false;
            }
            
            var stateFlags = aircraft.AircraftStateFlags;
            var aircraftPath = aircraft.WaypointPath;
            
            if (stateFlags.isGoingAround && !stateFlags.isAssignedGoAroundPath)
            {
                stateFlags.isAssignedGoAroundPath = true;
                aircraftPath.PopulatePath(aircraft.FlightPlan.goAround.Waypoints, true);
                if (!FlightPlanningUtilities.main.ReturnIsProcedureApproach(aircraft, airport))
                {
                    for (int i = 0; i < aircraftPath.Waypoints.Count; i++)
                    {
                        // Each element is read, edited and written back into the path's list by
                        // index.
                        var waypoint = aircraftPath.Waypoints[i];
                        if (waypoint.isApproach)
                        {
                            waypoint.isInFlightPlan = false;
                            aircraftPath.Waypoints[i] = waypoint;
                        }
                    }
                }
                return true;
            }

            return false;
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            // This task offers no player request actions.
            return null;
        }
    }
}
