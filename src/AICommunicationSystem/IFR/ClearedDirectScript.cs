using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft direct to a fix, with its altitude restriction.
    /// </summary>
    public class ClearedDirectScript : ScriptGenerator
    {
        private TextSpeakPhrase fixName;
        private TextSpeakPhrase constraint;
        private bool dumpFlightPlan;

        public ClearedDirectScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase fixName, TextSpeakPhrase constraint, bool dumpFlightPlan) : base(targetAircraft, controllerAI, isProxy)
        {
            this.fixName = fixName;
            this.constraint = constraint;
            this.dumpFlightPlan = dumpFlightPlan;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
