/*
 * Lets tower answer departure requests and offer the "ready for departure" call. OnEvaluate walks
 * the pending requests and answers the first departure request that yields a response; it returns
 * that script with its aircraft, or false when there is none. Each aircraft's runway is filled in
 * from its plan if needed, and the departure evaluation then picks the action to take. The
 * matching flags are applied before the script is built. ReturnRequestActions offers the call only
 * to a taxiing aircraft on the ground at this airport that has no takeoff clearance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tower task: answers an IFR aircraft ready for departure through the departure evaluation:
    /// hold short, line up and wait, backtrack or the takeoff clearance. Hold short and line up
    /// keep the request pending so that a later evaluation can clear the aircraft for takeoff.
    /// </summary>
    [CreateAssetMenu(menuName = "AITasks/IFR/Tower/Departure Request Listener")]
    public class TowerDepartureRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // The count is read on every pass because handled requests can leave the list during
            // the loop.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                if (request is not TowerDepartureRequest) continue;

                Aircraft aircraft = request.Aircraft;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // An aircraft already cleared or already airborne no longer needs an answer, so
                // its request is closed without a script.
                if (flags.hasTakeoffClearance || !aircraft.AircraftData.IsOnGround)
                {
                    atcAI.HandleRequest(request);
                    // Stepping i back keeps the next request from being skipped once this one is
                    // handled and leaves the list.
                    i--;
                    continue;
                }

                if (string.IsNullOrEmpty(flags.assignedRunway))
                {
                    // An aircraft with no assigned runway falls back to its flight plan's
                    // departure runway before evaluation.
                    flags.assignedRunway = aircraft.FlightPlan.planDepartRunway;
                }

                string runway = flags.assignedRunway;
                // The aircraft is announced before the evaluation runs.
                atcAI.AnnounceAircraft(aircraft);
                var result = DepartureEvaluationService.EvaluateDeparture(aircraft, atcAI, isProxy);
                // A script supplied by the evaluation is used first, and the request is closed.
                if (result.Script != null)
                {
                    atcAI.HandleRequest(request);
                    return (true, result.Script, aircraft);
                }

                bool isCommand = DepartureEvaluationService.IsCommand(flags);
                switch (result.RecommendedAction)
                {
                    case DepartureEvaluationService.DepartureAction.HoldShort:
                        DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                        atcAI.AllowResetActions(aircraft);
                        // The request stays pending, so a later evaluation can move this aircraft
                        // on to line up or takeoff.
                        return (true, new AircraftTakeoffHoldPositionScript(aircraft, atcAI, isProxy, result.OccupyingAircraft, result.AnnouncedQueuePosition, true), aircraft);

                    case DepartureEvaluationService.DepartureAction.LineupAndWait:
                        DepartureEvaluationService.ApplyLineupAndWaitFlags(aircraft, atcAI, runway);
                        atcAI.AllowResetActions(aircraft);
                        // Like hold short, the request is kept so that takeoff clearance can
                        // follow later.
                        return (true, new AircraftTakeoffLineupAndWaitScript(aircraft, atcAI, isProxy, isCommand), aircraft);

                    // The aircraft calls ready again once it has backtracked.
                    case DepartureEvaluationService.DepartureAction.Backtrack:
                        // Unlike line up and wait, the request is closed here, and the same lineup
                        // script is used.
                        DepartureEvaluationService.ApplyBacktrackFlags(aircraft, atcAI, runway);
                        atcAI.HandleRequest(request);
                        return (true, new AircraftTakeoffLineupAndWaitScript(aircraft, atcAI, isProxy, isCommand), aircraft);

                    case DepartureEvaluationService.DepartureAction.ClearedForTakeoff:
                        // The last wake category is read before the takeoff clearance flags are
                        // applied, and it is passed to the clearance script.
                        AircraftData.WakeDesignation lastWake = DepartureEvaluationService.GetLastWakeOnRunway(atcAI, runway);
                        DepartureEvaluationService.ApplyTakeoffClearanceFlags(aircraft, atcAI, runway, result.PointAlongRunway);
                        atcAI.HandleRequest(request);
                        return (true, new TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake), aircraft);

                    case DepartureEvaluationService.DepartureAction.AcknowledgeQueuePosition:
                        // Nothing is issued; the request stays pending and the loop moves on to
                        // the next request.
                        break;

                    default:
                        // Held without an instruction yet: told to hold short once.
                        if (!result.CanProceed && !flags.holdShortRunwayInstruction && !flags.lineupAndWaitInstruction)
                        {
                            // Unlike the explicit hold short case, this one passes QueuePosition
                            // rather than AnnouncedQueuePosition.
                            DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                            atcAI.AllowResetActions(aircraft);
                            return (true, new AircraftTakeoffHoldPositionScript(aircraft, atcAI, isProxy, result.OccupyingAircraft, result.QueuePosition, true), aircraft);
                        }
                        break;
                }
            }

            // Reached when no pending departure request produced a response this evaluation.
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Null, not an empty list, means the call is not offered: the aircraft is descending,
            // landing, already cleared, or has not had taxi instructions.
            if (flags.hasDescentInstruction || flags.isLandingPhase || flags.hasTakeoffClearance || !flags.hasTaxiInstructions) return null;
            // The aircraft must also be on the ground at this controller's airport.
            if (!aircraft.AircraftData.IsOnGround || !atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;

            return new List<PlayerAction> { new TowerDepartureRequestAction(aircraft, commonData) };
        }
    }
}
