/*
 * Event asset that asks a subscriber for the controller character at an area code, position and
 * airport. Invoke returns null when nothing is subscribed. With several subscribers, only the last
 * one's answer comes back.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Controller Voice Request Event")]
public class ControllerVoiceRequestEvent : ScriptableObject
{
    public delegate ControllerVoices.ControllerCharacter EventHandler(string areaCode, WorldCoordinate coord, string airportIcao);
    public event EventHandler OnEvent;

    public ControllerVoices.ControllerCharacter Invoke(string areaCode, WorldCoordinate coord, string airportIcao)
    {
        return OnEvent?.Invoke(areaCode, coord, airportIcao);
    }
}
