using System;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_TrafficInSightScript : VFR_TrafficInSightScriptBase
    {
        public UK_VFR_TrafficInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildTrafficInSightCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
