using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands a departure over to the center controller.
    /// </summary>
    public class CenterHandoffScript : ScriptGenerator
    {
        public CenterHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
