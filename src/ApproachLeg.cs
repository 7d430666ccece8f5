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
    // As in the nav data's procedure_leg: fix_role (IAF, IF, FAF, MAP or ""), alt_restriction
    // (AT, ABOVE, BELOW, BETWEEN or "") with alt1 and alt2 (the upper of BETWEEN) in feet, speed (kt, 0 none).
    public string fixRole;
    public string altitudeRestriction;
    public int altitude1;
    public int altitude2;
    public int speedLimit;
}
