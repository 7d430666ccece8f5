using UnityEngine;

/// <summary>
/// Version string and feature switches of one build.
/// </summary>
public class BuildVersion : ScriptableObject
{
    public string Version;
    public bool EnableVFR;
    public bool EnableMetricAltitude;
}
