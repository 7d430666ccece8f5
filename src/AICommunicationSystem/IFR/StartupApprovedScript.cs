using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Approves an aircraft's engine start.
    /// </summary>
    public class StartupApprovedScript : ScriptGenerator
    {
        private bool buildingUpPushback;

        public StartupApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool buildingUpPushback) : base(targetAircraft, controllerAI, isProxy)
        {
            this.buildingUpPushback = buildingUpPushback;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
