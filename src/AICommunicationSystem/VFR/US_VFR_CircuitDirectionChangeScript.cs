using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_CircuitDirectionChangeScript : ScriptGenerator
    {
        public US_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
