using System;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
    {
        public AU_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildBaseTurnCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
