/*
 * A ScriptableObject event channel whose Invoke calls every subscribed parameterless handler, and
 * does nothing when none is subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Audio SFX Event")]
public class AudioSFXEvent : ScriptableObject
{
    public delegate void EventHandler();
    public event EventHandler OnEvent;

    public void Invoke()
    {
        OnEvent?.Invoke();
    }
}
