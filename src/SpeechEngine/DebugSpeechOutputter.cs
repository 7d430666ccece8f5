/*
 * Shows the text of every speech transmission in an on-screen box instead of speaking it. Each
 * request raised on the subscribed event is appended to a list kept for the component's lifetime.
 * The box is then rebuilt from the whole list, oldest first.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace SpeechEngine
{
    // Debug class to help with testing out AIPilot and ControllerSpeech without requiring
    // Complex xml generation to and from the internal TTS plugin.
    public class DebugSpeechOutputter : MonoBehaviour
    {
        [SerializeField]
        private SpeechTransmissionEvent onGenerateSpeechRequest;
        
        [SerializeField]
        private TMP_Text textBox;
        
        private List<string> textEntries = new List<string>();

        private void GenerateSpeech(SpeechTransmission request)
        {
            textEntries.Add(request.textSpeakPhrase.text);
            StringBuilder stringBuilder = new StringBuilder();

            foreach (string textEntry in textEntries)
            {
                // <br> is a TextMeshPro line-break tag, so each entry lands on its own line.
                stringBuilder.Append(textEntry + "<br>");
            }

            textBox.text = stringBuilder.ToString();
        }

        private void Start()
        {
            textBox.text = string.Empty;
        }

        private void OnEnable()
        {
            onGenerateSpeechRequest.OnEvent += GenerateSpeech;
        }

        private void OnDisable()
        {
            onGenerateSpeechRequest.OnEvent -= GenerateSpeech;
        }
    }
}
