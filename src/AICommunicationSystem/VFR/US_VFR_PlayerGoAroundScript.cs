using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_PlayerGoAroundScript : ScriptGenerator
    {
        public US_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string runwayId)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
