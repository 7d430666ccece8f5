/*
 * Carries one ready-made controller phrase as a script with a single ATC transmission and no pilot
 * readback.
 */
namespace AICommunicationSystem
{
    /// <summary>
    /// The controller's one-phrase answer to a transmission no action matched.
    /// </summary>
    public class LLMFalldownScript : ScriptGenerator
    {
        private TextSpeakPhrase phrase;

        public LLMFalldownScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase phrase) : base(targetAircraft, controllerAI, isProxy)
        {
            this.phrase = phrase;
        }

        public override Script GenerateScript()
        {
            // The completion callback is bound, but no pilot communication is added.
            Script script = new Script(OnScriptComplete);
            // The phrase is added as given, without adding the callsign or checking it.
            script.NewAtcCommunication().transmission.textSpeakPhrases.Add(phrase);
            return script;
        }
    }
}
