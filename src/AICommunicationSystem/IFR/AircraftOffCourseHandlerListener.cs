/*
 * Watches announced player aircraft for drifting off a flight-plan leg and answers player requests
 * for heading information. While the aircraft is in the first 60% of a leg between two flight-plan
 * waypoints and 10 miles or more from the leg, one off-course call is made. hasSpokenOffCourse is
 * reset when the aircraft comes back within 10 miles or radar vectors begin, allowing a later
 * call. Off-course calls for any aircraft are checked before pending next-fix and heading-to-fix
 * requests, and only the first match is returned per evaluation.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/General/Aircraft Off Course Handler")]
    public class AircraftOffCourseHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];
                if (atcAI.ReturnAircraftAnnounced(aircraft) && aircraft.IsPlayer)
                {
                    WaypointPath waypointPath = aircraft.WaypointPath;
                    // At index 0 there is no previous waypoint to form a leg, so the check is
                    // skipped.
                    if (waypointPath.WaypointIndex != 0)
                    {
                        AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
                        // Clear direct target if player cleared to a different waypoint
                        if (!string.IsNullOrEmpty(stateFlags.clearedDirectWaypointId))
                        {
                            Waypoint activeWpt = waypointPath.CurrentWaypoint;
                            // A direct-to clearance is dropped once the active waypoint no longer
                            // matches it. Until then, off-course calls stay suppressed below.
                            if (!activeWpt.Equals(Waypoint.invalidWaypoint) && stateFlags.clearedDirectWaypointId != activeWpt.nameId)
                            {
                                stateFlags.clearedDirectWaypointId = string.Empty;
                            }
                        }
                        // Don't trigger off-course during active radar vectors
                        if (stateFlags.currentVectorInstruction.IsInVectorSegment)
                        {
                            // Reset while vectoring so that a fresh off-course call is possible
                            // after the vectors end.
                            stateFlags.hasSpokenOffCourse = false;
                            continue;
                        }
                        // Applies to plans with a STAR, or to any plan before a descent
                        // instruction is given.
                        if (aircraft.FlightPlan.planHasStar || !stateFlags.hasDescentInstruction)
                        {
                            Waypoint prevWpt = waypointPath.LastWaypoint;
                            Waypoint currentWpt = waypointPath.CurrentWaypoint;
                            if (!prevWpt.Equals(Waypoint.invalidWaypoint) && !currentWpt.Equals(Waypoint.invalidWaypoint) && prevWpt.isInFlightPlan && currentWpt.isInFlightPlan)
                            {
                                float percentage = TransformUtilities.ReturnPercentAlongPath(prevWpt.worldPos.Position, currentWpt.worldPos.Position, aircraft.WorldPosition.Position);
                                // Only positions projected past the leg start (non-zero) and at
                                // most 60% along the leg are checked.
                                if (percentage != 0f && percentage <= 0.6f)
                                {
                                    // The nearest point on the leg is converted back to a world
                                    // coordinate so its distance from the aircraft can be measured
                                    // in miles.
                                    WorldCoordinate offPosition = TransformUtilities.InverseTransformCoord(TransformUtilities.PointAlongPath(prevWpt.worldPos.Position, currentWpt.worldPos.Position, aircraft.WorldPosition.Position), atcAI.CommonData.PlayerData);
                                    if (TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, offPosition) < 10f)
                                        stateFlags.hasSpokenOffCourse = false;
                                    else if (!stateFlags.hasSpokenOffCourse && string.IsNullOrEmpty(stateFlags.clearedDirectWaypointId))
                                    {
                                        OffCourseScript offCourseScript = new OffCourseScript(aircraft, atcAI, isProxy, currentWpt);
                                        stateFlags.hasSpokenOffCourse = true;
                                        return (true, offCourseScript, aircraft);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Answer pending requests for a heading to the next fix or to a specific fix
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                // Only the first pending heading request of either kind is answered per
                // evaluation, and it is marked handled before returning.
                AtcRequestBase request = atcAI.PendingRequests[i];
                if (request is NextFixRequest)
                {
                    ConfirmNextFixHeadingScript headingScript = new ConfirmNextFixHeadingScript(request.Aircraft, atcAI, isProxy, false);
                    atcAI.HandleRequest(request);
                    return (true, headingScript, request.Aircraft);
                }
                else if (request is HeadingToFixRequest)
                {
                    HeadingToFixScript headingScript = new HeadingToFixScript(request.Aircraft, atcAI, isProxy, false);
                    atcAI.HandleRequest(request); 
                    return (true, headingScript, request.Aircraft);
                }
            }
            return (false, null, null);
        }

        /// <summary>
        /// This task offers no player request actions.
        /// </summary>
        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
