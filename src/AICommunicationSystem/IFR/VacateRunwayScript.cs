using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells a landed aircraft to vacate the runway.
    /// </summary>
    public class VacateRunwayScript : ScriptGenerator
    {
        public VacateRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
