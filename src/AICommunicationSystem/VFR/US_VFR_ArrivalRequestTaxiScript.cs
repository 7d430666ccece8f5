using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ArrivalRequestTaxiScript : ScriptGenerator
    {
        public US_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
