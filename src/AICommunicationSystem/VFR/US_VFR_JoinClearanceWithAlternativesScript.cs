using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator
    {
        public US_VFR_JoinClearanceWithAlternativesScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, VFRJoinType assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
