/*
 * After an arriving aircraft requests taxi, the controller asks for its intention, offers three
 * spoken replies and turns the answer into a taxi request. GenerateScript first adds a callsign
 * check for the player unless that is skipped, then the controller's question, then pilot options
 * for parking, the subclass's circuits phrase and a VFR departure. OnScriptComplete reads the
 * transcribed reply. It either sets the circuit and departure flags and queues a
 * VFR_ArrivalTaxiRequest, or opens the arrival intention menu when it recognises no intention.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Answer to a taxi request after landing with no intention given: the controller asks for one.
    /// </summary>
    public abstract class VFR_ArrivalRequestTaxiScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Starts from the caller's value and turns true once a verification has been queued.
        /// </summary>
        private bool skipCallsignCheck;
        private readonly string question;
        private readonly string circuitsIntent;

        protected VFR_ArrivalRequestTaxiScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, string question, string circuitsIntent)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
            this.question = question;
            this.circuitsIntent = circuitsIntent;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                // Set before the verification is pushed, so a later GenerateScript call on this
                // instance adds no second callsign check.
                skipCallsignCheck = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, new TextSpeakPhrase("Aircraft requesting taxi, say callsign."));
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {question}", $"{callsignSpoken}, {question}");

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;
            // One pilot option per intention; the middle entry is the subclass's circuits wording,
            // and each phrase is used in both the action name and the readback.
            foreach (string intent in new[] { "to parking", circuitsIntent, "for VFR departure" })
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Taxi " + intent, true,
                    $"Request taxi {intent}, {callsignText}.", $"Request taxi {intent}, {callsignSpoken}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }
            return script;
        }

        /// <summary>
        /// The pilot's reply names parking, circuits or a departure; the taxi request follows with
        /// that intention. A reply naming none opens the intention menu.
        /// </summary>
        public override void OnScriptComplete()
        {
            CommonData commonData = ControllerAI.CommonData;
            List<string> words = commonData.SpeechTranscription.Words;
            // When the current transcription is empty, the previous one is used instead.
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            // AI aircraft are treated as having said "parking", so for them the menu never opens
            // and they always taxi to parking with both flags cleared.
            string said = TargetAircraft.IsPlayer ? string.Join(" ", words).ToLower() : "parking";
            // Example: "request taxi for closed traffic" sets circuits true and departure false;
            // "to the apron" leaves both false but still counts as parking; "thanks" matches
            // nothing and opens the menu.
            bool circuits = said.Contains("circuit") || said.Contains("closed traffic") || said.Contains("pattern");
            bool departure = said.Contains("departure");
            if (!circuits && !departure && !said.Contains("parking") && !said.Contains("stand") && !said.Contains("apron"))
            {
                TargetAircraft.AircraftStateFlags.showArrivalIntentionSubMenu = true;
                ControllerAI.TryRefreshActions(TargetAircraft);
                return;
            }
            TargetAircraft.AircraftStateFlags.SetLookingForVFRCircuits(circuits);
            TargetAircraft.AircraftStateFlags.SetLookingForVFRDeparture(departure);
            ControllerAI.AddRequest(new VFR_ArrivalTaxiRequest(TargetAircraft, true));
        }
    }
}
