/*
 * Tower-side handling of VFR departure requests. OnEvaluate walks the controller's pending
 * VFR_DepartureRequests for aircraft on the ground and answers the first one that yields a reply.
 * Before VFR clearance it sets up circuits or a departure and sends a region-specific
 * ready-for-departure reply. After clearance it runs DepartureEvaluationService to choose hold
 * short, line up and wait, or takeoff. Each answering branch first sets the aircraft's flags
 * through the service and then builds the script. ReturnRequestActions decides when the player is
 * offered the departure request button.
 */
using AICommunicationSystem.IFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Listener that monitors for departure request evaluation
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/VFR/Tower/Departure Request Listener")]
    public class VFR_DepartureRequestListener : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for the first request that produces a reply, and
        /// (false, null, null) when none does. Requests that are only consumed or acknowledged do
        /// not stop the loop.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                if (request is VFR_DepartureRequest)
                {
                    var flags = aircraft.AircraftStateFlags;
                    if (aircraft.AircraftData.IsOnGround)
                    {
                        // Before clearance, the aircraft is assigned either circuits or a
                        // departure and gets the ready-for-departure reply.
                        if (!flags.hasVFRClearance)
                        {
                            if (flags.lookingForVFRCircuits)
                            {
                                string departRwy = flags.assignedRunway;
                                var rwyD = atcAI.Airport.runways.Find(r => r.runwayIdentifier == departRwy);
                                // Circuits go to the assigned runway when it is an active arrival
                                // runway. Otherwise they go to the first active arrival runway
                                // found, and fall back to the assigned one when none is active or
                                // the runway list is empty. Example: assigned "27" is inactive and
                                // "09" is active, so circuits are set on "09". An assigned runway
                                // missing from the list also takes the active-runway search.
                                string circuitRwy = (rwyD != null && rwyD.isActiveArrival)
                                    ? departRwy
                                    : (atcAI.Airport.runways.Find(r => r.isActiveArrival)?.runwayIdentifier ?? departRwy);
                                flags.SetVFRCircuitActive(circuitRwy);
                            }
                            else
                            {
                                flags.SetVFRDepartureActive();
                            }
                            // The aircraft is marked ready and announced to the controller before
                            // any script is chosen, on both the US shortcut and the normal reply
                            // path.
                            flags.isReadyForDeparture = true;
                            atcAI.AnnounceAircraft(aircraft);

                            // US: clear for takeoff straight away when the evaluation allows it
                            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US &&
                                (flags.lookingForVFRDeparture || flags.lookingForVFRCircuits))
                            {
                                // The US shortcut needs an assigned runway. Without one, or when
                                // the evaluation does not recommend takeoff outright, control
                                // falls through to the ordinary ready-for-departure reply.
                                string runway = flags.assignedRunway;
                                if (!string.IsNullOrEmpty(runway))
                                {
                                    var depResult = DepartureEvaluationService.EvaluateDeparture(aircraft, atcAI, isProxy);
                                    // Takeoff is given here only when the evaluation supplies no
                                    // script of its own and recommends ClearedForTakeoff.
                                    if (depResult.Script == null && depResult.RecommendedAction == DepartureEvaluationService.DepartureAction.ClearedForTakeoff)
                                    {
                                        // The wake of the last aircraft on the runway is read
                                        // before this aircraft's takeoff flags are applied, and is
                                        // then passed to the clearance script.
                                        AircraftData.WakeDesignation lastWake = DepartureEvaluationService.GetLastWakeOnRunway(atcAI, runway);
                                        bool isCommand = DepartureEvaluationService.IsCommand(flags);
                                        DepartureEvaluationService.ApplyTakeoffClearanceFlags(aircraft, atcAI, runway, depResult.PointAlongRunway);
                                        // Only this immediate-clearance path adds the aircraft to
                                        // the shortened-callsign list; the later clearance branch
                                        // does not.
                                        atcAI.AddAircraftToShortenedCallsignList(aircraft);
                                        ScriptGenerator takeoffScript = CreateVFRTakeoffScript(aircraft, atcAI, isProxy, isCommand, lastWake);
                                        // On this path the request is consumed with the takeoff
                                        // reply. The ready-for-departure path below leaves it
                                        // pending, so a later evaluation can reach it again.
                                        atcAI.HandleRequest(request);
                                        return (true, takeoffScript, aircraft);
                                    }
                                }
                            }

                            ScriptGenerator script = null;
                            switch (atcAI.VFRAIRegion)
                            {
                                case ControllerAI.AIRegion.US:
                                    script = new US_VFR_ReadyForDepartureScript(aircraft, atcAI, isProxy, false);
                                    break;
                                case ControllerAI.AIRegion.UK:
                                    script = new UK_VFR_ReadyForDepartureScript(aircraft, atcAI, isProxy, false);
                                    break;
                                case ControllerAI.AIRegion.AU:
                                    script = new AU_VFR_ReadyForDepartureScript(aircraft, atcAI, isProxy, false);
                                    break;
                                default:
                                    EventLogger.Log("VFR_DepartureRequestListener: Error.. unknown AI Region supplied", true);
                                    break;
                            }
                            atcAI.AllowResetActions(aircraft);
                            return (true, script, aircraft);
                        }
                        else
                        {
                            // Cleared branch: nothing happens until the controller can handle the
                            // aircraft. An aircraft already holding takeoff clearance just has its
                            // request consumed, and the scan continues.
                            if (atcAI.ReturnAircraftCanBeHandled(aircraft))
                            {
                                if (flags.hasTakeoffClearance)
                                {
                                    atcAI.HandleRequest(request);
                                    continue;
                                }

                                if (aircraft.AircraftData.IsOnGround)
                                {
                                    string runway = flags.assignedRunway;
                                    if (!string.IsNullOrEmpty(runway))
                                    {
                                        var depResult = DepartureEvaluationService.EvaluateDeparture(aircraft, atcAI, isProxy);
                                        // A script supplied by the evaluation itself takes
                                        // priority over its recommended action, and it consumes
                                        // the request.
                                        if (depResult.Script != null)
                                        {
                                            atcAI.HandleRequest(request);
                                            return (true, depResult.Script, aircraft);
                                        }

                                        switch (depResult.RecommendedAction)
                                        {
                                            // AcknowledgeQueuePosition produces no reply here. The
                                            // request stays pending and the scan moves to the next
                                            // request.
                                            case DepartureEvaluationService.DepartureAction.AcknowledgeQueuePosition:
                                                break;
                                            // HoldShort and LineupAndWait set flags and reply but
                                            // leave the request pending, so the aircraft is
                                            // evaluated again on later passes.
                                            case DepartureEvaluationService.DepartureAction.HoldShort:
                                            {
                                                DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                                                var holdShortScript = new AircraftTakeoffHoldPositionScript(aircraft, atcAI, isProxy,
                                                    depResult.OccupyingAircraft, depResult.AnnouncedQueuePosition, true);
                                                atcAI.AllowResetActions(aircraft);
                                                return (true, holdShortScript, aircraft);
                                            }
                                            case DepartureEvaluationService.DepartureAction.LineupAndWait:
                                            {
                                                bool isCommandL = DepartureEvaluationService.IsCommand(flags);
                                                DepartureEvaluationService.ApplyLineupAndWaitFlags(aircraft, atcAI, runway);
                                                var lineupScript = new AircraftTakeoffLineupAndWaitScript(aircraft, atcAI, isProxy, isCommandL);
                                                atcAI.AllowResetActions(aircraft);
                                                return (true, lineupScript, aircraft);
                                            }
                                            case DepartureEvaluationService.DepartureAction.Backtrack:
                                            // Backtrack shares the takeoff path: the same flags,
                                            // the same region script, and the request is consumed.
                                            case DepartureEvaluationService.DepartureAction.ClearedForTakeoff:
                                            {
                                                AircraftData.WakeDesignation lastWake = DepartureEvaluationService.GetLastWakeOnRunway(atcAI, runway);
                                                bool isCommand = DepartureEvaluationService.IsCommand(flags);
                                                DepartureEvaluationService.ApplyTakeoffClearanceFlags(aircraft, atcAI, runway, depResult.PointAlongRunway);
                                                ScriptGenerator takeoffScript = CreateVFRTakeoffScript(aircraft, atcAI, isProxy, isCommand, lastWake);
                                                atcAI.HandleRequest(request);
                                                return (true, takeoffScript, aircraft);
                                            }
                                            default:
                                                // For any other action, a hold-short reply is sent
                                                // only when the evaluation says the aircraft cannot
                                                // proceed and it holds no hold-short, line-up or
                                                // takeoff instruction yet. This keeps an already
                                                // instructed aircraft from being told to hold short
                                                // again.
                                                if (!depResult.CanProceed && !flags.holdShortRunwayInstruction &&
                                                    !flags.hasTakeoffClearance && !flags.lineupAndWaitInstruction)
                                                {
                                                    DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                                                    var defaultHoldShortScript = new AircraftTakeoffHoldPositionScript(aircraft, atcAI, isProxy,
                                                        depResult.OccupyingAircraft, depResult.QueuePosition, true);
                                                    atcAI.AllowResetActions(aircraft);
                                                    return (true, defaultHoldShortScript, aircraft);
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (false, null, null);
        }

        /// <summary>
        /// Maps the controller's VFR region to its takeoff clearance script; any region other than
        /// US, UK or AU gets the US wording.
        /// </summary>
        private static ScriptGenerator CreateVFRTakeoffScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWake)
        {
            return atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.US => new US_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake),
                ControllerAI.AIRegion.UK => new UK_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake),
                ControllerAI.AIRegion.AU => new AU_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake),
                _ => new US_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake)
            };
        }

        /// <summary>
        /// The departure request button is offered only to an aircraft on the ground at this
        /// controller's airport. It must have taxi instructions, no VFR clearance and no descent
        /// instruction, and must want circuits or a departure. Otherwise null is returned rather
        /// than an empty list.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (!aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits && !aircraft.AircraftStateFlags.lookingForVFRDeparture) return null;

            var action = new VFR_DepartureRequestAction(aircraft, commonData);
            return new List<PlayerAction> { action };
        }
    }
}
