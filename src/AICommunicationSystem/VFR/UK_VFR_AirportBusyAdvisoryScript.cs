using System;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public UK_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildAdvisoryCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
