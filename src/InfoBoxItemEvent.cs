/*
 * Event asset that passes one InfoBoxItemData to every subscriber; raising it with none does
 * nothing.
 */
using UnityEngine;
using AICommunicationSystem;

[CreateAssetMenu(menuName = "Events/Info Box Item Event")]
public class InfoBoxItemEvent : ScriptableObject
{
    public delegate void EventHandler(InfoBoxItemData data);
    public event EventHandler OnEvent;

    public void Invoke(InfoBoxItemData data)
    {
        OnEvent?.Invoke(data);
    }
}
