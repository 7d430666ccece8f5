using System;

namespace TrafficAI
{
    /// <summary>
    /// State for waiting until the pushback tug is attached.
    /// </summary>
    public class RequestWaitTugState : TrafficLogicStateBase
    {
        public RequestWaitTugState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
        }

        public override void OnTick()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
