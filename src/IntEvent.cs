/*
 * Event asset broadcasting one integer to all subscribers, ignored when nobody listens.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Events/Int Event")]
public class IntEvent : ScriptableObject
{
    public delegate void EventHandler(int value);
    public event EventHandler OnEvent;

    public void Invoke(int value)
    {
        OnEvent?.Invoke(value);
    }
}
