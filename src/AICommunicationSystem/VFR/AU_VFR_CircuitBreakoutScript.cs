using System;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
    {
        public AU_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy, breakoutDirection)
        {
        }

        protected override void BuildBreakoutCommunication(Script script)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
