/*
 * An asset event channel: Invoke hands one aircraft to every OnEvent subscriber, and does nothing
 * when none are attached.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Traffic Turnaround Event")]
public class TrafficTurnaroundEvent : ScriptableObject
{
    public delegate void EventHandler(Aircraft aircraft);
    public event EventHandler OnEvent;

    public void Invoke(Aircraft aircraft)
    {
        OnEvent?.Invoke(aircraft);
    }
}
