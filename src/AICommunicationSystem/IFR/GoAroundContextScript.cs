using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a go-around on the approach frequency with the missed-approach instructions.
    /// </summary>
    public class GoAroundContextScript : ScriptGenerator
    {
        private bool isCommand;
        private bool setGoAroundState;

        public GoAroundContextScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool setGoAroundState) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.setGoAroundState = setGoAroundState;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
