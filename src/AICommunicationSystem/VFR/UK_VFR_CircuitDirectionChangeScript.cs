using System;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_CircuitDirectionChangeScript : ScriptGenerator
    {
        public UK_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
