using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a departure checking in with radar contact and a climb.
    /// </summary>
    public class TraconDepartureWithYouScript : ScriptGenerator
    {
        private bool isCallIn;

        public TraconDepartureWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCallIn) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCallIn = isCallIn;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
