using System;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
    {
        public US_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildReadyForDepartureCommunication(Script script)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
