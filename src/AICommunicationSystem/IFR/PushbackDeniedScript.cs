using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Holds an aircraft's pushback, naming the traffic in the way.
    /// </summary>
    public class PushbackDeniedScript : ScriptGenerator
    {
        private Aircraft blocker;
        private bool buildingUpPushback;

        public PushbackDeniedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft blocker, bool buildingUpPushback) : base(targetAircraft, controllerAI, isProxy)
        {
            this.blocker = blocker;
            this.buildingUpPushback = buildingUpPushback;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
