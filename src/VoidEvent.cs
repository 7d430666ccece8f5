/*
 * An argument-free asset event channel; Invoke calls every OnEvent subscriber, if any.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Void Event")]
public class VoidEvent : ScriptableObject
{
    public delegate void EventHandler();
    public event EventHandler OnEvent;

    public void Invoke()
    {
        OnEvent?.Invoke();
    }
}
