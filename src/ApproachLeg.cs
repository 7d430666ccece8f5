using System;

/// <summary>
/// One leg (fix) of a procedure from the navigation data.
/// </summary>
[Serializable]
public class ApproachLeg
{
    public string fixICAO;
    public string legType;
    public double fixLatitude;
    public double fixLongitude;
}
