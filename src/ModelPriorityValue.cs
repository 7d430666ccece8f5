/*
 * Shares an ordered int array of model priorities, defaulting to 0, 1, 2, 3, and raises an event
 * whenever the array is replaced.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "BeyondATC/Data/Model Priority Value")]
public class ModelPriorityValue : ScriptableObject
{
    public delegate void ValueChangedHandler(int[] modelPriorities);
    public event ValueChangedHandler OnValueChanged;

    [field: SerializeField]
    public int[] ModelPriorities { get; private set; } = new int[] { 0, 1, 2, 3 };

    /// <summary>
    /// The caller's array is stored by reference, so editing it afterwards changes the priorities
    /// without raising the event.
    /// </summary>
    public void SetValue(int[] modelPriorities)
    {
        ModelPriorities = modelPriorities;
        OnValueChanged?.Invoke(modelPriorities);
    }

    public enum ModelMatchingPriorityService
    {
        FSLTL,
        AIG,
        FSTraffic,
        BravoATG
    }
}
