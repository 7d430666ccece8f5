using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft the arrival and runway to expect.
    /// </summary>
    public class ExpectStarInstructionScript : ScriptGenerator
    {
        public ExpectStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
