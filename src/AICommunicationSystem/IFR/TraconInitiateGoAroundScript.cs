using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Sends around an aircraft that has not reported the field in sight.
    /// </summary>
    public class TraconInitiateGoAroundScript : ScriptGenerator
    {
        public TraconInitiateGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
