using System;

namespace AICommunicationSystem.VFR
{
    public class TowerLandingContinueScript : ScriptGenerator
    {
        public TowerLandingContinueScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
