/*
 * Event asset carrying an airport's ICAO and scenery code, with traffic, background and
 * destination flags, to all subscribers; a no-op without any.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Load Airport Event")]
public class LoadAirportEvent : ScriptableObject
{
    public delegate void EventHandler(string icao, bool isTraffic, string sceneryCode, bool background, bool isDestination);
    public event EventHandler OnEvent;

    public void Invoke(string icao, bool isTraffic, string sceneryCode, bool background, bool isDestination)
    {
        OnEvent?.Invoke(icao, isTraffic, sceneryCode, background, isDestination);
    }
}
