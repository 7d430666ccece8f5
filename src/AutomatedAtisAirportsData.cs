/*
 * Asset holding a plain list of airport identifiers, edited in the Unity inspector.
 */
using System.Collections.Generic;
using UnityEngine;


[CreateAssetMenuAttribute(menuName = "BeyondATC/Automated ATIS Airports")]
public class AutomatedAtisAirportsData : ScriptableObject
{
    [field: SerializeField]
    public List<string> AutomatedAtisAirports { get; private set; } = new List<string>();
}
