/*
 * Runs the ground taxi phase of a traffic aircraft: a parent state with seven substates, most of
 * which poll shared aircraft flags each tick and push TaxiState once their condition is met. On
 * entry, the parent either plans a path from the runway to the assigned gate after landing, or
 * plans a taxi path to a departure runway. It then builds the spline and starts in TaxiState or
 * TaxiTuneGroundState. The substates that send the aircraft onto the runway set the parent's
 * TaxiOntoRunway before pushing TaxiState. DebugIgnoreComms skips the radio exchanges by setting
 * the flags directly.
 */
using System;
using System.Collections.Generic;
using Debugging.Performance;
using Object = UnityEngine.Object;
using AICommunicationSystem.IFR;
using UnityEngine;
using Unity.Mathematics;
using Unity.Profiling;

namespace TrafficAI
{
    /// <summary>
    /// The parent taxi state. The three substates that may send the aircraft onto the runway also
    /// receive this instance so they can call SetTaxiOntoRunway.
    /// </summary>
    public class TrafficTaxiState : StateMachineStateBase
    {
        public bool TaxiOntoRunway { get; set; }
        public override FlightState FlightState { get; protected set; } = FlightState.Taxi;
        /// <summary>
        /// Starts true and is set back to true on every OnEnter; other code changes it only through
        /// SetHasBlockers.
        /// </summary>
        public bool HasBlockers { get; private set; } = true;
        /// <summary>
        /// Read through logicController on each access rather than cached, so it always follows the
        /// controller's current SplineController.
        /// </summary>
        private TrafficSplineController splineController => logicController.SplineController;

        public TrafficTaxiState(TrafficLogicController logicController) : base(logicController)
        {
            // Substates are created once per parent and later chosen by type through
            // PushSubstate<T>.
            subStates.Add(new TaxiTuneGroundState(this, logicController));
            subStates.Add(new RequestTaxiInstructionsState(this, logicController));
            subStates.Add(new WaitingForTaxiInstructionsState(this, logicController));
            subStates.Add(new TaxiState(this, logicController, this));
            subStates.Add(new SwitchToTowerTaxiState(this, logicController));
            subStates.Add(new WaitingForTakeoffClearanceState(this, logicController, this));
            subStates.Add(new WaitingInDepartureQueueState(this, logicController, this));
        }

        public void SetHasBlockers(bool value) => HasBlockers = value;
        public void SetTaxiOntoRunway(bool value) => TaxiOntoRunway = value;
        
        public override void OnEnter()
        {
            // Cleared on every entry so a runway instruction from an earlier taxi phase cannot
            // carry into this one.
            TaxiOntoRunway = false;
            var flags = aircraft.AircraftStateFlags;

            // Arrival branch: the aircraft is detached from the runway controller before its path
            // to the gate is planned.
            if (flags.isLandingPhase)
            {
                logicController.CurrentAirport.airportInstance.RunwayController.CleanupOnAircraftRemoval(aircraft);
                var gateDetails = flags.assignedGate;
                
                // With no gate, the flight state goes back to WaitingForSpawn and the aircraft is
                // removed; the early return skips spline building and any substate push.
                if (gateDetails == null)
                {
                    logicController.PushFlightState(FlightState.WaitingForSpawn);
                    aircraft.Remove(true);
                    return;
                }
                logicController.GeneratePathToGate(gateDetails);
                // The landing phase is over; clear its flags before taxiing to the gate.
                flags.ResetForLandedTaxi();
            }
            else
            {
                // Prefer the spline's runway target over the flight plan's departure runway,
                // and taxi to the assigned extended threshold if there is one.
                var runwayId = !string.IsNullOrEmpty(splineController.RunwayTargetId)
                    ? splineController.RunwayTargetId
                    : aircraft.FlightPlan.planDepartRunway;
                // If no path can be planned, the aircraft is logged and removed before ground is
                // tuned or its gate is released.
                if (!logicController.GenerateTaxiPathToRunway(runwayId, true,
                        flags.assignedExtendedThreshold))
                {
                    EventLogger.Log(
                        $"[Pathing] {aircraft.name} TAXI_PATH_FAILED rwy={runwayId} at {logicController.CurrentAirport?.icaoId} - removing aircraft");
                    aircraft.Remove(true);
                    return;
                }

                // Reached only with a valid path. If pushback clearance was already granted and a
                // reservation system exists, the aircraft's reservation is promoted.
                logicController.TryTuneGround();
                aircraft.AircraftData.TrySetGateUnoccupied();
                if (flags.hasPushbackClearance && splineController.ReservationSystem != null)
                {
                    splineController.ReservationSystem.PromoteAfterPushback(aircraft);
                }
            }
            // Both branches reach here, so the spline is built from whichever path was generated
            // above.
            splineController.GenerateTaxiSplinePath();
            HasBlockers = true;
            // Before the application is ready, the aircraft goes straight to TaxiState, skipping
            // the radio substates and the TrafficInjector notification at the end.
            if (!logicController.CommonData.ApplicationReady.Value)
            {
                PushSubstate<TaxiState>();
                return;
            }


            // An aircraft that already holds taxi instructions, for example one set in
            // WaitingForTaxiInstructionsState, skips the ground-tuning exchange.
            if (aircraft.AircraftStateFlags.hasTaxiInstructions)
            {
                PushSubstate<TaxiState>();
            }
            else
            {
                PushSubstate<TaxiTuneGroundState>();
            }
            aircraft.AircraftData.TrafficInjector.AircraftToTaxiState(aircraft);
        }

        public override void OnExit()
        {
            // Only the active substate is exited; with none active there is nothing to do.
            if (currentSubstate == null) return;
            currentSubstate.OnExit();
        }

        public override void OnTick()
        {
            if (currentSubstate == null) return;
            // The profiler marker scope is disposed when the method returns, so it covers only the
            // substate tick.
            using var scope = InjectionTelemetry.MarkerSubstateOnTick.Auto();
            currentSubstate.OnTick();
        }
    }

    /// <summary>
    /// Submits a tower departure request, waits for its exchange and a clearance, and then pushes
    /// TaxiState with TaxiOntoRunway set.
    /// </summary>
    public class WaitingForTakeoffClearanceState : TrafficLogicStateBase
    {
        private TrafficTaxiState trafficTaxiState;
        private readonly IStateMachine parentStateMachine;
        private TrafficSplineController SplineController => logicController.SplineController;

        /// <summary>
        /// True when the takeoff request was submitted during the current entry of this state.
        /// Reset on OnEnter.
        /// </summary>
        private bool announcedInThisState;

        public WaitingForTakeoffClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController,
            TrafficTaxiState trafficTaxiState) :
            base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        public override void OnEnter()
        {
            // Together with the flag resets below, each entry starts with no request sent, so the
            // first tick submits a fresh one.
            announcedInThisState = false;
            // Clear the previous takeoffRequestSubmitted flag
            Flags.takeoffRequestSubmitted = false;
            // Reset the departure queue flag
            Flags.isInDepartureQueue = false;
        }

        public override void OnTick()
        {
            // Each waiting state records the position on every tick before checking anything else.
            logicController.VelocityController.StoreLastPosition(transform.position);

            // Acts as if the tower had answered at once with line-up-and-wait.
            if (logicController.DebugIgnoreComms)
            {
                Flags.takeoffRequestSubmitted = true;
                Flags.lineupAndWaitInstruction = true;
                trafficTaxiState.SetTaxiOntoRunway(true);
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // A clearance already held moves the aircraft on immediately, unless an exchange has
            // started; in that case it waits until ReturnAndConsumeCommunicationComplete returns
            // true.
            if (Flags.lineupAndWaitInstruction || Flags.hasTakeoffClearance)
            {
                if (Flags.trafficCommunicationStarted &&
                    !logicController.ReturnAndConsumeCommunicationComplete())
                    return;

                trafficTaxiState.SetTaxiOntoRunway(true);
                parentStateMachine.PushSubstate<TaxiState>();
            }
            else
            {
                // The first successful submit only sets the flags and returns; waiting for the
                // reply starts on the next tick.
                if (!Flags.takeoffRequestSubmitted)
                {
                    // A rejected request is retried on the next tick.
                    if (!logicController.TrySubmitRequestAction<TowerDepartureRequestAction>())
                        return;
                    Flags.takeoffRequestSubmitted = true;
                    announcedInThisState = true;
                    return;
                }

                // OnSplineIdle is called on every tick spent waiting for the reply.
                SplineController.OnSplineIdle();
                // The communication wait applies only to a request sent during this entry; if
                // takeoffRequestSubmitted was set elsewhere, this check is skipped.
                if (announcedInThisState)
                {
                    if (!Flags.trafficCommunicationStarted)
                        return;
                    if (!logicController.ReturnAndConsumeCommunicationComplete())
                        return;
                }

                // Backtrack departures need only hasBacktrackInstruction, not a takeoff clearance.
                // They re-arm the request flag, so the next entry here submits again. Example:
                // backtrack true, instruction true, no clearance → TaxiState with TaxiOntoRunway
                // true.
                if (Flags.isBacktrackDeparture)
                {
                    if (!Flags.hasBacktrackInstruction) return;
                    // Re-arm the takeoff request for the next query.
                    Flags.takeoffRequestSubmitted = false;
                }
                else if (!Flags.hasTakeoffClearance && !Flags.lineupAndWaitInstruction)
                    return;

                trafficTaxiState.SetTaxiOntoRunway(true);
                parentStateMachine.PushSubstate<TaxiState>();
            }
        }
    }

    /// <summary>
    /// Waits until taxi instructions are held and their radio exchange has completed, then pushes
    /// TaxiState.
    /// </summary>
    public class WaitingForTaxiInstructionsState : TrafficLogicStateBase
    {
        private readonly IStateMachine parentStateMachine;
        private TrafficSplineController SplineController => logicController.SplineController;

        public WaitingForTaxiInstructionsState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }
        
        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);

            if (logicController.DebugIgnoreComms)
            {
                // Debug path: the instruction flags are set directly and TaxiState is pushed
                // without waiting.
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();

                // For an aircraft present in the sim, the injector is also told to force altitude
                // 0 for its SimObjectId.
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftForceAlt(aircraft.AircraftData.SimObjectId, 0);
                }
                
                return;
            }

            // OnSplineIdle runs on every waiting tick. The three checks below must all pass, in
            // order, before TaxiState is pushed.
            SplineController.OnSplineIdle();

            if (!Flags.hasTaxiInstructions) return;

            if (!Flags.trafficCommunicationStarted) return;

            if (!logicController.ReturnAndConsumeCommunicationComplete()) return;

            parentStateMachine.PushSubstate<TaxiState>();
        }
    }

    /// <summary>
    /// State where aircraft is waiting in the departure queue for runway clearance.
    /// </summary>
    public class WaitingInDepartureQueueState : TrafficLogicStateBase
    {
        private readonly TrafficTaxiState trafficTaxiState;
        private readonly IStateMachine parentStateMachine;

        public WaitingInDepartureQueueState(IStateMachine parentStateMachine, TrafficLogicController logicController,
            TrafficTaxiState trafficTaxiState) :
            base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        /// <summary>
        /// WaitingForTakeoffClearanceState.OnEnter and the clearance branch below both clear this
        /// flag again.
        /// </summary>
        public override void OnEnter()
        {
            // Mark the aircraft as being in the departure queue.
            Flags.isInDepartureQueue = true;
        }

        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);

            // Check if the aircraft has received clearance and should proceed to takeoff
            if (Flags.lineupAndWaitInstruction || Flags.hasTakeoffClearance)
            {
                EventLogger.Log(
                    $"[DepartureQueue] {aircraft.FlightPlan?.planCallsign} received clearance while in queue (lineup={Flags.lineupAndWaitInstruction}, takeoff={Flags.hasTakeoffClearance}). Setting TaxiOntoRunway and transitioning to TaxiState.");
                // Clear the flag when transitioning out
                Flags.isInDepartureQueue = false;
                // Setting this flag is necessary for TaxiState.OnEnter to recognize
                // that the aircraft has received clearance and should taxi onto the runway.
                trafficTaxiState.SetTaxiOntoRunway(true);
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // Unlike the clearance branch, the debug path pushes TaxiState without setting
            // TaxiOntoRunway.
            if (logicController.DebugIgnoreComms)
            {
                Flags.takeoffRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // A rejected submit keeps the aircraft here and is retried next tick. Once submitted,
            // TaxiState is pushed without waiting for a reply, and TaxiOntoRunway is left
            // unchanged.
            if (!Flags.takeoffRequestSubmitted)
            {
                // A rejected request is retried on the next tick.
                if (!logicController.TrySubmitRequestAction<TowerDepartureRequestAction>())
                    return;
                Flags.takeoffRequestSubmitted = true;
            }

            parentStateMachine.PushSubstate<TaxiState>();
        }
    }

    /// <summary>
    /// Idle top state for an aircraft that is waiting to be spawned.
    /// </summary>
    public class TrafficWaitingForSpawnState : TrafficLogicTopStateBase
    {
        /// <summary>
        /// TrafficTaxiState pushes this flight state when a landed aircraft has no assigned gate;
        /// OnEnter and OnExit do nothing.
        /// </summary>
        public override FlightState FlightState { get; protected set; } = FlightState.WaitingForSpawn;

        public TrafficWaitingForSpawnState(TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnEnter()
        {
        }

        public override void OnExit()
        {
        }
    }
}
