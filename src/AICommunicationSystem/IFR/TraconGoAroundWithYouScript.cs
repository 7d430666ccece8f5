using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers an aircraft checking in after a go-around.
    /// </summary>
    public class TraconGoAroundWithYouScript : ScriptGenerator
    {
        private bool isCommand;

        public TraconGoAroundWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
