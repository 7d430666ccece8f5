namespace AICommunicationSystem
{
    /// <summary>
    /// Asks an unidentified caller for its callsign, then runs the script it interrupted.
    /// </summary>
    public class GenericVerifyCallsignEvaluatorScript : ScriptGenerator
    {
        private ScriptGenerator returnScript;
        private TextSpeakPhrase atcResponse;
        private bool callsignRequested;

        public GenericVerifyCallsignEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator returnScript, TextSpeakPhrase atcResponse) : base(targetAircraft, controllerAI, isProxy)
        {
            this.returnScript = returnScript;
            this.atcResponse = atcResponse;
        }

        /// <summary>
        /// First the call is checked for the callsign; when it is missing the controller asks for
        /// it, and the pilot's answer is checked again until it holds the callsign.
        /// </summary>
        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            if (!callsignRequested)
            {
                callsignRequested = true;
                evaluator = script.NewEvaluatorCommunication(true).NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", callsignTextFull);
                evaluator.atcResponse.textSpeakPhrases.Add(atcResponse);
                evaluator.pushScriptOnFailure = this;
            }
            else
            {
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Callsign", true, $"{callsignTextFull}.", $"{callsignSpokenFull}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", callsignTextFull);
                evaluator.atcResponse.NewPhrase("Say again callsign.", "Say again callsign.");
            }

            script.NewEvaluatorCommunication(true).pushScriptOnStart = returnScript;
            return script;
        }
    }
}
