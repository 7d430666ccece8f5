using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ArrivalRequestTaxiScript : ScriptGenerator
    {
        private bool skipCallsignCheck;

        public UK_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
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
            atcComm.transmission.NewPhrase($"{callsignText}, say intentions, parking or circuits?", $"{callsignSpoken}, say intentions, parking or circuits?");

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;
            foreach (string intent in new[] { "to parking", "for circuits", "for VFR departure" })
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
            ApplyArrivalIntention(TargetAircraft, ControllerAI, ControllerAI.CommonData);
        }

        /// <summary>
        /// The pilot's reply names parking, circuits or a departure; the taxi request follows with
        /// that intention. A reply naming none opens the intention menu.
        /// </summary>
        internal static void ApplyArrivalIntention(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData)
        {
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            string said = aircraft.IsPlayer ? string.Join(" ", words).ToLower() : "parking";
            bool circuits = said.Contains("circuit") || said.Contains("closed traffic") || said.Contains("pattern");
            bool departure = said.Contains("departure");
            if (!circuits && !departure && !said.Contains("parking") && !said.Contains("stand") && !said.Contains("apron"))
            {
                aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = true;
                controllerAI.TryRefreshActions(aircraft);
                return;
            }
            aircraft.AircraftStateFlags.SetLookingForVFRCircuits(circuits);
            aircraft.AircraftStateFlags.SetLookingForVFRDeparture(departure);
            controllerAI.AddRequest(new VFR_ArrivalTaxiRequest(aircraft, true));
        }
    }
}
