/*
 * Broadcasts an airport to any subscribed handlers; Invoke does nothing when none are attached.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Airport Event")]
public class AirportEvent : ScriptableObject
{
    public delegate void EventHandler(Airport airport);
    public event EventHandler OnEvent;

    public void Invoke(Airport airport)
    {
        OnEvent?.Invoke(airport);
    }
}
