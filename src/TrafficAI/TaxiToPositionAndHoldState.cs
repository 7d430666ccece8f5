using AICommunicationSystem.IFR;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Taxi state for waiting at entry position for lineup and wait command from TWR.
    /// </summary>
    public class TaxiToPositionAndHoldState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;
        private float waitingTime;

        private TrafficSplineController SplineController => logicController.SplineController;
        private float CurrentSpeed => logicController.VelocityController.CurrentSpeed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaxiToPositionAndHoldState"/> class.
        /// </summary>
        /// <param name="parentStateMachine">The context state machine state, expected to be a substate of <see cref="TrafficTakeoffState"/>.</param>
        /// <param name="logicController">The flight logic.</param>
        public TaxiToPositionAndHoldState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            waitingTime = 0f;
        }

        public override void OnTick()
        {
            SplineController.OnTickTaxiPositionAndHold();

            // The aircraft counts as stopped only when its speed is about zero, so the checks
            // below can never pass while it is still rolling.
            var stopped = Mathf.Approximately(CurrentSpeed, 0f);
            var noComms = logicController.DebugIgnoreComms || !Flags.lineupAndWaitInstruction;
            // Only tries to consume the completion signal when a lineup instruction exists; with
            // no instruction, or with comms ignored, it counts as complete right away.
            var commsComplete = (Flags.lineupAndWaitInstruction && Flags.trafficCommunicationStarted && logicController.ReturnAndConsumeCommunicationComplete()) || noComms;
            
            waitingTime += Time.deltaTime;
            
            var forcedLineupAndWait = false;
            
            // After 120 seconds stopped with a lineup instruction still waiting on comms, the
            // aircraft continues anyway so it cannot hold the runway forever.
            if (stopped && waitingTime > 120f && !noComms && !commsComplete)
            {
                forcedLineupAndWait = true;
            }
            
            // The non-short-circuit & evaluates every operand; the values are already computed
            // bools, so the result matches &&.
            if (forcedLineupAndWait || (stopped & noComms & commsComplete))
            {
                // When a backtrack instruction is present but no takeoff clearance, the aircraft should request takeoff first
                // (i.e., aircraft can backtrack+takeoff or takeoff-only by request)
                if (!forcedLineupAndWait && Flags.hasBacktrackInstruction && !Flags.takeoffRequestSubmitted)
                {
                    // Stays in this state and retries next tick until the request is accepted.
                    if (!logicController.TrySubmitRequestAction<TowerDepartureRequestAction>()) return;
                    Flags.takeoffRequestSubmitted = true;
                    return;
                }
                else if (!forcedLineupAndWait && Flags.hasBacktrackInstruction && Flags.takeoffRequestSubmitted)
                {
                    // Wait for communication to complete before proceeding
                    if (!Flags.trafficCommunicationStarted) return;
                    if (!logicController.ReturnAndConsumeCommunicationComplete()) return;
                }

                // Records where the roll starts before the aircraft spools up or rolls.
                Flags.runwayTakeoffPos = new WorldPosition(transform.position, logicController.CommonData.PlayerData);
                
                if (Flags.noDelayTakeoff)
                {
                    parentStateMachine.PushSubstate<TakeoffRollState>();
                }
                else
                {
                    parentStateMachine.PushSubstate<ThrottleUpHoldState>();
                }
            }
        }
    }
}
