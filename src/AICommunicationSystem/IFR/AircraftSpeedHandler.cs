/*
 * Scans the IFR-controlled aircraft and returns a speed instruction for the first aircraft that
 * has just flown out of a speed restriction. The aircraft must have reached cruise and not be
 * under sequencer speed control. It must be handleable by this controller, have a flight plan, be
 * waiting to call ready for descent and not be going around. Its current waypoint must be valid,
 * its last waypoint must carry no speed restriction, and hasEnteredSpeedRestriction must be set.
 * The assigned speed and speed instruction are then reset to -1 and a VectorInstructionScript is
 * built. At most one aircraft is handled per evaluation; otherwise it returns false with nulls.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/General/Aircraft Speed Handler")]
    public class AircraftSpeedHandler : AITaskBase
    {
        // PURPOSE
        //
        // Handles how an aircraft will manage the speed in routine maneuvering through the flight path.

        public override (bool, ScriptGenerator, Aircraft)
            OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.IFR_ControlledAircraft[i];

                var stateFlags = aircraft.AircraftStateFlags;

                // First things first, we have to put the aircraft at the proper speed.
                if (stateFlags.hasReachedCruise && !stateFlags.sequencerSpeedActive)
                {
                    // The processor is built from the plan's cruise level string parsed as a
                    // float, with 0 as the third argument.
                    var procHandler = new AircraftPerformanceProcessor(aircraft.AircraftPerformanceData,
                        float.Parse(aircraft.FlightPlan.planCruiseLevelFeet), 0f);
                    if (!stateFlags.hasReachedCruise)
                    {
                        procHandler.GetClimbKnots(aircraft.AircraftData.Altitude);
                    }
                    else
                    {
                        procHandler.GetDescentKnots(aircraft.AircraftData.Altitude);
                    }

                    // Landing speeds are handled elsewhere
                    if (atcAI.ReturnAircraftCanBeHandled(aircraft) &&
                        stateFlags.hasFlightPlan &&
                        stateFlags.waitingCallReadyDescent &&
                        !stateFlags.isGoingAround)
                    {
                        var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                        var lastWaypoint = aircraft.WaypointPath.LastWaypoint;

                        if (!currentWaypoint.Equals(Waypoint.invalidWaypoint))
                        {
                            // The restriction has ended once the leg just flown carries no speed
                            // restriction, while the flag shows one had been entered.
                            if (!lastWaypoint.HasSpeedRestriction)
                            {
                                if (stateFlags.hasEnteredSpeedRestriction)
                                {
                                    // -1 clears both the assigned speed and the pending speed
                                    // instruction.
                                    stateFlags.assignedSpeed = -1;
                                    stateFlags.instructionOnSpeed = -1;
                                    // Being cleared to either the IAF or the IF is passed on to
                                    // the script as one flag.
                                    bool isClearedForApproachFix = stateFlags.isClearedIaf || stateFlags.isClearedIf;
                                    var instruction = new VectorInstructionScript(aircraft,
                                        atcAI, isProxy, false, false, true, false, isClearedForApproachFix);
                                    // Returning here ends the scan, so only the first qualifying
                                    // aircraft gets a script on this evaluation.
                                    return (true, instruction, aircraft);
                                }
                            }
                        }
                    }
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi,
            CommonData commonData)
        {
            return null;
        }
    }
}
