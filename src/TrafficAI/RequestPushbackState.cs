/*
 * Pushback request step. On its ticks it submits one pushback request to the tuned controller and
 * then hands off to waiting for the instruction. When comms are ignored, it grants itself
 * clearance and goes straight to the push.
 */
using AICommunicationSystem.IFR;

namespace TrafficAI
{
    /// <summary>
    /// State for requesting pushback from ATC.
    /// </summary>
    public class RequestPushbackState : TrafficLogicStateBase
    {
        private readonly IStateMachine parentStateMachine;

        public RequestPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            if (logicController.DebugIgnoreComms)
            {
                Flags.pushbackRequestSubmitted = true;
                Flags.hasPushbackClearance = true;
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }

            // This flag is only set on a tick after a successful submit, so the hand-off to
            // WaitPushbackInstructionState comes one tick after the request goes out.
            if (Flags.pushbackRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitPushbackInstructionState>();
                return;
            }

            // While the frequency is busy or not ready this returns false, and the request is
            // simply tried again on the next tick.
            if (!logicController.TrySubmitRequestAction<PushbackRequestAction>()) return;
            Flags.pushbackRequestSubmitted = true;
        }
    }
}
