using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft calling ready that it is not at its departure runway.
    /// </summary>
    public class AircraftNotNearDepartureRunwayScript : ScriptGenerator
    {
        public AircraftNotNearDepartureRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
