using UnityEngine;

/// <summary>
/// Holds the build's version settings.
/// </summary>
public class VersionMaster : ScriptableObject
{
    public BuildVersion BuildVersion;
}
