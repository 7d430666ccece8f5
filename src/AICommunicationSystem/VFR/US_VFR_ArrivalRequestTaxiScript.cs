using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ArrivalRequestTaxiScript : ScriptGenerator
    {
        private bool skipCallsignCheck;

        public US_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                skipCallsignCheck = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, new TextSpeakPhrase("Aircraft requesting taxi, say callsign."));
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, say intentions, parking or closed traffic?", $"{callsignSpoken}, say intentions, parking or closed traffic?");

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;
            foreach (string intent in new[] { "to parking", "for closed traffic", "for VFR departure" })
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Taxi " + intent, true,
                    $"Request taxi {intent}, {callsignText}.", $"Request taxi {intent}, {callsignSpoken}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }
            return script;
        }

        public override void OnScriptComplete()
        {
            UK_VFR_ArrivalRequestTaxiScript.ApplyArrivalIntention(TargetAircraft, ControllerAI, ControllerAI.CommonData);
        }
    }
}
