using System;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ExtendDownwindScript : VFR_ExtendDownwindScriptBase
    {
        public AU_VFR_ExtendDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildExtendDownwindCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
