/*
 * Picks the next taxi substate once the aircraft is tuned to ground: taxi when instructions are
 * held, wait when a request was sent, or request instructions otherwise.
 */
using UnityEngine;

namespace TrafficAI
{
    public class TaxiTuneGroundState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public TaxiTuneGroundState(IStateMachine parentStateMachine, TrafficLogicController logicController)
            : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            // With comms ignored, both flags are set directly so later states skip the request and
            // wait steps.
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // Retried every tick until tuning succeeds.
            if (!logicController.TryTuneGround())
            {
                // Not tuned to ground yet.
                return;
            }

            // Taxi instructions already received: continue taxiing.
            if (Flags.hasTaxiInstructions)
            {
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            if (Flags.taxiToRunwayRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForTaxiInstructionsState>();
                return;
            }

            parentStateMachine.PushSubstate<RequestTaxiInstructionsState>();
        }
    }
}
