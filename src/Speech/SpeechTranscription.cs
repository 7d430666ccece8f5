/*
 * Holds the words of the latest transcription in a shared asset. SetTranscription splits text into
 * Words, and CacheTranscription copies them into LastWords, which ClearTranscription leaves
 * untouched.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Data/Speech Transcription")]
public class SpeechTranscription : ScriptableObject
{
    public List<string> Words { get; private set; } = new List<string>();
    public List<string> LastWords { get; private set; } = new List<string>();

    public void SetTranscription(string transcription)
    {
        Words = StringUtilities.ReturnWordsInStringAsList(transcription);
    }

    public void ClearTranscription()
    {
        // Empties the list in place, so any code still holding Words sees it empty.
        Words.Clear();
    }

    // Keeps the current words for scripts that evaluate after the transcription is cleared.
    public void CacheTranscription()
    {
        LastWords = new List<string>(Words);
    }
}
