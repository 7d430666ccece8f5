using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft calling without a flight plan that none is on file.
    /// </summary>
    public class NoFlightPlanScript : ScriptGenerator
    {
        public NoFlightPlanScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
