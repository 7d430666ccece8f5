using System;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionChoiceScript : ScriptGenerator
    {
        public VFR_IntersectionChoiceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, List<IntersectionDeparturePoint> intersections)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
