/*
 * Holds alternative text and speech wordings of one transmission and picks one at random to say.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Alternative wordings of one transmission; one of them is said.
    /// </summary>
    [Serializable]
    public class Transmission
    {
        public List<TextSpeakPhrase> textSpeakPhrases = new List<TextSpeakPhrase>();

        public void NewPhrase(string text, string speak)
        {
            textSpeakPhrases.Add(new TextSpeakPhrase(text, speak));
        }

        public TextSpeakPhrase ReturnRandomPhrase()
        {
            // An empty list gives null, so callers must handle a transmission with no phrases.
            if (textSpeakPhrases.Count == 0) return null;

            // Range excludes its upper bound on ints, so every index from 0 to Count-1 can be
            // chosen evenly.
            return textSpeakPhrases[UnityEngine.Random.Range(0, textSpeakPhrases.Count)];
        }
    }
}
