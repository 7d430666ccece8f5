using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives the heading to the next fix to an aircraft that asks for it.
    /// </summary>
    public class HeadingToFixScript : ScriptGenerator
    {
        private bool isCommand;

        public HeadingToFixScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
