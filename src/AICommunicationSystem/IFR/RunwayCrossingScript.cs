using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft to cross the runway it holds short of.
    /// </summary>
    public class RunwayCrossingScript : ScriptGenerator
    {
        public RunwayCrossingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
