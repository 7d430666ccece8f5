/*
 * Builds a one-part script in which the given phrase is said for the player as their own call; a
 * null phrase leaves the part with no phrase, so nothing is spoken for it.
 */
namespace AICommunicationSystem
{
    /// <summary>
    /// The player's own transmission, said for them.
    /// </summary>
    public class GenericPlayerAutoScript : ScriptGenerator
    {
        private TextSpeakPhrase phrase;

        public GenericPlayerAutoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase phrase) : base(targetAircraft, controllerAI, isProxy)
        {
            this.phrase = phrase;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            PlayerAutoCommunication communication = script.NewGenericCommunication();
            if (phrase != null) communication.transmission.textSpeakPhrases.Add(phrase);
            return script;
        }
    }
}
