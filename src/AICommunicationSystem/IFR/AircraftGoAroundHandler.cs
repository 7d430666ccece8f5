/*
 * Maintains go-around aircraft without ever speaking. For each handled IFR aircraft that is going
 * around, it marks hasGoAroundPassedAirport once the runway start lies behind the aircraft's
 * heading. While the aircraft is vectored and not cleared to the IF, it keeps the assigned
 * altitude at the current waypoint's planned altitude. OnEvaluate always returns (false, null,
 * null), so it never takes the turn from other tasks. The passed-airport flag is what lets the
 * approach handler's visual branch consider such aircraft again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Aircraft Go Around Handler")]
    public class AircraftGoAroundHandler : AITaskBase
    {
        /// <summary>
        /// Goal: update the state of aircraft that are going around.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Every aircraft is visited in one call, because nothing here returns early.
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];

                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                    continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (flags.isGoingAround)
                {
                    //check whether the aircraft has passed the runway
                    if (!flags.hasGoAroundPassedAirport)
                    {
                        Airport destAirportData = aircraft.ReturnDestAirport();
                        string approachRunwayId = flags.assignedRunway;

                        // An unknown runway skips both the passed-airport check and the altitude
                        // step for this aircraft.
                        if (!destAirportData.runwaysById.TryGetValue(approachRunwayId, out RunwayDetails runwayData))
                        {
                            continue;
                        }

                        Vector3 runwayPos = runwayData.ReturnStartPos(atcAI.CommonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                        Vector3 aircraftPos = aircraft.WorldPosition.Position;
                        float aircraftHeading = aircraft.AircraftData.HeadingTrue;
                        Vector3 runwayDiff = (runwayPos - aircraftPos).normalized;

                        // Once true, this flag is not recomputed, because the block only runs
                        // while it is false.
                        flags.hasGoAroundPassedAirport = PositionUtilities.ReturnFrontBehindFromBearing(aircraftHeading, runwayDiff) == PositionUtilities.FrontBehind.Behind;
                    }

                    if (flags.currentVectorInstruction.IsInVectorSegment 
                        && !flags.isClearedIf)
                    {
                        bool useMetricAlt = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z"))
                            && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                        // Unlike the approach handler, the altitude here is not raised to the IF
                        // altitude.
                        flags.SetAssignedAltitude(aircraft.WaypointPath.CurrentWaypoint.plannedAlt, useMetricAlt,
                            aircraft.ReturnRouteBearing());
                    }
                }
            }

            return (false, null, null);
        }
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
