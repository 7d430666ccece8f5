using System;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public AU_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildAdvisoryCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
