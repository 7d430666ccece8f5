/*
 * A shared bool asset: SetValue stores the value and then notifies every OnValueChanged
 * subscriber, even when the value did not change.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "BeyondATC/Data/Bool Value")]
public class BoolValue : ScriptableObject
{
    public delegate void ValueChangedHandler(bool value);
    public event ValueChangedHandler OnValueChanged;

    [field: SerializeField]
    public bool Value { get; private set; }

    public void SetValue(bool value)
    {
        Value = value;
        OnValueChanged?.Invoke(value);
    }
}
