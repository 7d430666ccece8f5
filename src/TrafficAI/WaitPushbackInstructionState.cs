using AICommunicationSystem.IFR;

namespace TrafficAI
{
    /// <summary>
    /// State for waiting for pushback instructions from ATC.
    /// </summary>
    public class WaitPushbackInstructionState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="WaitPushbackInstructionState"/> class.
        /// </summary>
        /// <param name="parentStateMachine">The parent state machine that is the context.</param>
        /// <param name="logicController">The flight logic.</param>
        public WaitPushbackInstructionState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }
        
        public override void OnTick()
        {
            // With comms ignored, both flags are faked and the tug wait is skipped, going straight
            // to the pushback itself.
            if (logicController.DebugIgnoreComms)
            {
                Flags.pushbackRequestSubmitted = true;
                Flags.hasPushbackClearance = true;
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }
            
            // All three checks are needed, and the completed-communication signal is consumed only
            // once clearance has been given and talk has started, so an earlier signal is not used
            // up.
            if (!Flags.hasPushbackClearance) return;
            if (!Flags.trafficCommunicationStarted) return;
            if (!logicController.ReturnAndConsumeCommunicationComplete()) return;
                    
            parentStateMachine.PushSubstate<RequestWaitTugState>();
        }
    }
}
