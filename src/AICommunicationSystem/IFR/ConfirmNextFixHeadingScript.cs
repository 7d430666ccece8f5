using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives the next fix and heading to an aircraft that asks for them.
    /// </summary>
    public class ConfirmNextFixHeadingScript : ScriptGenerator
    {
        private bool isCommand;

        public ConfirmNextFixHeadingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
