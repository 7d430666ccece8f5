using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft that reports the field in sight for the visual approach.
    /// </summary>
    public class TraconClearedVisualScript : ScriptGenerator
    {
        public TraconClearedVisualScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
