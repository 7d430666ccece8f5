/*
 * Event asset passing an error message with its fatal and extra flags to subscribers; nothing
 * happens when none are attached.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Error Event")]
public class ErrorEvent : ScriptableObject
{
    public delegate void EventHandler(string message, bool fatal, bool flag);
    public event EventHandler OnEvent;

    public void Invoke(string message, bool fatal, bool flag)
    {
        OnEvent?.Invoke(message, fatal, flag);
    }
}
