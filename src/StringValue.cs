/*
 * Asset holding one string, set in the inspector or replaced by SetValue.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Data/String Value")]
public class StringValue : ScriptableObject
{
    [field: SerializeField]
    public string Value { get; private set; }

    public void SetValue(string value)
    {
        Value = value;
    }
}
