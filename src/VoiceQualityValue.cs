/*
 * An asset holding one speech voice quality setting for the speech engine.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Data/Voice Quality Value")]
public class VoiceQualityValue : ScriptableObject
{
    public SpeechEngine.SpeechGenerator.SpeechVoiceQuality speechVoiceQuality;
}
