using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Asks an aircraft on a visual approach to report the field in sight.
    /// </summary>
    public class TraconReportFieldInSightScript : ScriptGenerator
    {
        public TraconReportFieldInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
