/*
 * A shared asset holding whether a transmission belongs to ATC or traffic; SetValue replaces it.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Data/Transmission Value")]
public class TransmissionValue : ScriptableObject
{
    public enum TransmissionType
    {
        Atc,
        Traffic
    }

    [field: SerializeField]
    public TransmissionType Value { get; private set; }

    public void SetValue(TransmissionType value)
    {
        Value = value;
    }
}
