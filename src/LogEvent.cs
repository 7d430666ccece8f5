/*
 * Event asset forwarding a log line, its transmission type and whether the player sent it to
 * subscribers; a no-op without any.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Log Event")]
public class LogEvent : ScriptableObject
{
    public delegate void EventHandler(string text, UI.TransmissionLogType logType, bool isPlayer);
    public event EventHandler OnEvent;

    public void Invoke(string text, UI.TransmissionLogType logType, bool isPlayer)
    {
        OnEvent?.Invoke(text, logType, isPlayer);
    }
}
