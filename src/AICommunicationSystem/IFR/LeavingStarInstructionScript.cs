using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Vectors an aircraft leaving the arrival to join the approach.
    /// </summary>
    public class LeavingStarInstructionScript : ScriptGenerator
    {
        public LeavingStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
