using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Warns an aircraft moving off its stand without a clearance.
    /// </summary>
    public class AircraftPushbackWithoutPermissionScript : ScriptGenerator
    {
        public AircraftPushbackWithoutPermissionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
