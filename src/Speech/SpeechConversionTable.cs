using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fixes for words speech recognition gets wrong, applied to a transcription as whole-word replacements.
/// </summary>
[CreateAssetMenu(menuName = "Data/Speech Conversion Table")]
public class SpeechConversionTable : ScriptableObject
{
    [SerializeField]
    private List<Conversion> conversions = new List<Conversion>();

    public string ConvertSpeech(string input)
    {
        foreach (Conversion conversion in conversions)
        {
            if (string.IsNullOrEmpty(conversion.heard)) continue;
            input = WordConverter.ReplaceWholeWord(input, conversion.heard, conversion.meant ?? string.Empty);
        }
        return input;
    }

    [Serializable]
    public struct Conversion
    {
        public string heard;
        public string meant;
    }
}
