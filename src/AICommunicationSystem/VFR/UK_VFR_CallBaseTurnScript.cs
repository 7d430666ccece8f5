using System;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
    {
        public UK_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildBaseTurnCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
