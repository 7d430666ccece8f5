using System;

namespace AICommunicationSystem.VFR
{
    public class VFR_RequestJoinRejectionScript : ScriptGenerator
    {
        public VFR_RequestJoinRejectionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
