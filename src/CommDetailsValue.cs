/*
 * A shared asset holding one CommDetails value; unlike the other value assets here, setting it
 * raises no event.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "BeyondATC/Data/Comm Details Value")]
public class CommDetailsValue : ScriptableObject
{
    [field: SerializeField]
    public CommDetails Value { get; private set; }

    public void SetValue(CommDetails value)
    {
        Value = value;
    }
}
