/*
 * A ScriptableObject event channel: any holder of the asset can Invoke it with a PlayerAction, and
 * every OnEvent subscriber receives it; with no subscribers nothing happens.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Player Action Event")]
public class PlayerActionEvent : ScriptableObject
{
    public delegate void EventHandler(AICommunicationSystem.PlayerAction action);
    public event EventHandler OnEvent;

    public void Invoke(AICommunicationSystem.PlayerAction action)
    {
        OnEvent?.Invoke(action);
    }
}
