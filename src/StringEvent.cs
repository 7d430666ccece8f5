/*
 * Event asset passing a string to subscribers; invoking it with none subscribed does nothing.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/String Event")]
public class StringEvent : ScriptableObject
{
    public delegate void EventHandler(string value);
    public event EventHandler OnEvent;

    public void Invoke(string value)
    {
        OnEvent?.Invoke(value);
    }
}
