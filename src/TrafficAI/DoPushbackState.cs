using System;

namespace TrafficAI
{
    /// <summary>
    /// State for pushing back along the pushback positions and starting engines; ends with ConcludePushbackSubstate.
    /// </summary>
    public class DoPushbackState : TrafficLogicStateBase
    {
        public DoPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
        }

        public override void OnTick()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
