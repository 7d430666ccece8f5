/*
 * A ScriptableObject event channel that passes a bool to every subscribed handler, and does
 * nothing without subscribers.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Bool Event")]
public class BoolEvent : ScriptableObject
{
    public delegate void EventHandler(bool value);
    public event EventHandler OnEvent;

    public void Invoke(bool value)
    {
        OnEvent?.Invoke(value);
    }
}
