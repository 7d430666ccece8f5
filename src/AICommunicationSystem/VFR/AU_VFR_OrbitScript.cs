using System;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        public AU_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
