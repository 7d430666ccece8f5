using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeIntentionScript : ScriptGenerator
    {
        public US_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
