using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Approves an aircraft's pushback.
    /// </summary>
    public class PushbackApprovedScript : ScriptGenerator
    {
        private bool buildingUpPushback;

        public PushbackApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool buildingUpPushback) : base(targetAircraft, controllerAI, isProxy)
        {
            this.buildingUpPushback = buildingUpPushback;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
