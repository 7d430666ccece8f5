/*
 * Event asset relaying a SpeechTransmission to subscribers; invoking it with no subscribers does
 * nothing.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Speech Transmission Event")]
public class SpeechTransmissionEvent : ScriptableObject
{
    public delegate void EventHandler(SpeechTransmission transmission);
    public event EventHandler OnEvent;

    public void Invoke(SpeechTransmission transmission)
    {
        OnEvent?.Invoke(transmission);
    }
}
