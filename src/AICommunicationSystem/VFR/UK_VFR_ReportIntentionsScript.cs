using System;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionsScript : VFR_ReportCircuitLegScriptBase
    {
        public UK_VFR_ReportIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft on downwind, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            throw new NotImplementedException("issue 10");
        }

        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            throw new NotImplementedException("issue 10");
        }

        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic,
            string runwayId, TextSpeakPhrase tsRunway)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
