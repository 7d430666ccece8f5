using System;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_GoAroundScript : VFR_GoAroundScriptBase
    {
        public UK_VFR_GoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, circuitDirection, trafficInfo)
        {
        }

        protected override void BuildGoAroundCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
