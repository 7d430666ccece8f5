using System;
using System.Linq;

/// <summary>
/// A SID, STAR or approach as assigned in a flight plan: its waypoints and kind.
/// </summary>
[Serializable]
public class ProcedureRoute
{
    public enum ProcedureType
    {
        Conventional,
        RNav,
        Vectors
    }

    public ProcedureType Type;
    public TextSpeakPhrase ProcedureName = new TextSpeakPhrase();
    public WaypointPath Path = new WaypointPath();
    public bool HasTopAltitude;

    public bool HasAltitudeRestrictions => Path.Waypoints.Any(w => w.HasAltRestriction);

    public Waypoint ReturnFirstWaypointInProcedure()
    {
        return Path.ReturnWaypointAtIndex(0);
    }

    public Waypoint ReturnLastWaypointInProcedure()
    {
        return Path.ReturnLastWaypointInPath();
    }

    public int ReturnHighestPlannedAlt()
    {
        return Path.Waypoints.Count == 0 ? 0 : Path.Waypoints.Max(w => w.plannedAlt);
    }

    // Lowest planned altitude above zero, or 0 when none is planned.
    public int ReturnLowestPlannedAlt()
    {
        var planned = Path.Waypoints.Where(w => w.plannedAlt > 0).ToList();
        return planned.Count == 0 ? 0 : planned.Min(w => w.plannedAlt);
    }

    // Lowest planned altitude of a restricted waypoint, or -1 when there is none.
    public int ReturnLowestAltRestriction()
    {
        var restricted = Path.Waypoints.Where(w => w.HasAltRestriction && w.plannedAlt > 0).ToList();
        return restricted.Count == 0 ? -1 : restricted.Min(w => w.plannedAlt);
    }

    public void UpdatePlannedAltWaypoint(string nameId, int plannedAlt)
    {
        int index = Path.Waypoints.FindIndex(w => w.nameId == nameId);
        if (index < 0) { return; }
        Waypoint waypoint = Path.Waypoints[index];
        waypoint.plannedAlt = plannedAlt;
        Path.Waypoints[index] = waypoint;
    }

    public void Clear()
    {
        Path.ClearPath();
        ProcedureName = new TextSpeakPhrase();
        HasTopAltitude = false;
    }
}
