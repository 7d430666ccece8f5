using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Announces the manual turn leg after a fix.
    /// </summary>
    public class LeavingFixInstructionScript : ScriptGenerator
    {
        public LeavingFixInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
