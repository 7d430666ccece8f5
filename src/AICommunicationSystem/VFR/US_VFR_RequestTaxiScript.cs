using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public US_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
