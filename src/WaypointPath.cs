using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An ordered list of waypoints with the index of the waypoint being flown to.
/// </summary>
[Serializable]
public class WaypointPath
{
    // Distance (nm) at which the current waypoint counts as reached.
    private const float waypointReachedMiles = 0.5f;
    // Descent gradient of planned profiles: 3 nm per 1000 ft.
    private const float descentMilesPerThousand = 3f;

    public List<Waypoint> Waypoints = new List<Waypoint>();
    public int WaypointIndex { get; private set; }
    public float DistanceToSegmentEndMiles { get; private set; } = -1f;
    public float CurrentSegmentProgress { get; private set; }

    public bool HasWaypoints => Waypoints.Count > 0;
    public bool HasAtLeastTwoWaypoints => Waypoints.Count > 1;
    public bool PathHasStarted => WaypointIndex > 0;
    public bool PathComplete => WaypointIndex >= Waypoints.Count;
    public bool PathNextComplete => WaypointIndex >= Waypoints.Count - 1;

    public Waypoint CurrentWaypoint => ReturnWaypointAtIndex(WaypointIndex);
    public Waypoint LastWaypoint => ReturnWaypointAtIndex(WaypointIndex - 1);
    public Waypoint NextWaypoint => ReturnWaypointAtIndex(WaypointIndex + 1);

    public void PopulatePath(List<Waypoint> waypoints, bool resetIndex)
    {
        Waypoints = waypoints == null ? new List<Waypoint>() : new List<Waypoint>(waypoints);
        if (resetIndex) { ResetIndex(); }
    }

    public void AddWaypointsToPath(List<Waypoint> waypoints, bool resetIndex)
    {
        if (waypoints != null) { Waypoints.AddRange(waypoints); }
        if (resetIndex) { ResetIndex(); }
    }

    public void AddWaypointToPath(Waypoint waypoint, bool resetIndex)
    {
        Waypoints.Add(waypoint);
        if (resetIndex) { ResetIndex(); }
    }

    public void ClearPath()
    {
        Waypoints.Clear();
        ResetIndex();
    }

    private void ResetIndex()
    {
        WaypointIndex = 0;
        DistanceToSegmentEndMiles = -1f;
        CurrentSegmentProgress = 0f;
    }

    public void AdvanceIndex()
    {
        if (WaypointIndex < Waypoints.Count) { WaypointIndex++; }
        DistanceToSegmentEndMiles = -1f;
        CurrentSegmentProgress = 0f;
    }

    public Waypoint ReturnWaypointAtIndex(int index)
    {
        return index >= 0 && index < Waypoints.Count ? Waypoints[index] : Waypoint.invalidWaypoint;
    }

    public Waypoint ReturnFirstWaypointInPath(bool fromCurrentIndex = true)
    {
        return fromCurrentIndex ? CurrentWaypoint : ReturnWaypointAtIndex(0);
    }

    public Waypoint ReturnLastWaypointInPath()
    {
        return ReturnWaypointAtIndex(Waypoints.Count - 1);
    }

    public Waypoint ReturnFirstApproachWaypoint()
    {
        return Waypoints.Find(w => w.isApproach);
    }

    // Moves the index back onto the waypoint with this instance id, or onto the given index.
    public void RestoreWaypointIndex(Guid instanceId, int fallbackIndex)
    {
        int index = Waypoints.FindIndex(w => w.instanceId == instanceId);
        WaypointIndex = Mathf.Clamp(index >= 0 ? index : fallbackIndex, 0, Waypoints.Count);
    }

    // Sets the index to the waypoint with this name; false when the path has none.
    public bool SetIndexFromSampleId(string nameId, bool searchFromEnd = false)
    {
        int index = searchFromEnd ? Waypoints.FindLastIndex(w => w.nameId == nameId) : Waypoints.FindIndex(w => w.nameId == nameId);
        if (index < 0) { return false; }
        WaypointIndex = index;
        return true;
    }

    public void SnapIndexToPosition(Vector3 position)
    {
        int index = ReturnCurrentIndexFromPath(Waypoints, position);
        if (index >= 0) { WaypointIndex = index; }
    }

    public static Waypoint ReturnCurrentWaypointFromPath(List<Waypoint> waypoints, Vector3 position)
    {
        int index = ReturnCurrentIndexFromPath(waypoints, position);
        return index >= 0 ? waypoints[index] : Waypoint.invalidWaypoint;
    }

    // Index of the waypoint that ends the path segment closest to position.
    private static int ReturnCurrentIndexFromPath(List<Waypoint> waypoints, Vector3 position)
    {
        if (waypoints == null || waypoints.Count == 0) { return -1; }
        if (waypoints.Count == 1) { return 0; }

        int best = 1;
        float bestDistance = float.MaxValue;
        for (int i = 1; i < waypoints.Count; i++)
        {
            Vector3 a = waypoints[i - 1].worldPos.Position;
            Vector3 b = waypoints[i].worldPos.Position;
            float distance = Vector3.Distance(position, TransformUtilities.PointAlongPath(a, b, position));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    // Point on the segment lastSegment -> currentSegment closest to samplePosition.
    public Vector3 ReturnPositionOnPathFromSamplePos(Vector3 lastSegment, Vector3 currentSegment, Vector3 samplePosition)
    {
        return TransformUtilities.PointAlongPath(lastSegment, currentSegment, samplePosition);
    }

    public float ReturnDistanceToCurrentMiles(WorldPosition position)
    {
        if (PathComplete) { return -1f; }
        return TransformUtilities.WorldCoordDistanceMilesFloat(position.worldCoord, CurrentWaypoint.worldPos.worldCoord);
    }

    // Miles from position to the current waypoint, then along the rest of the path.
    public float ReturnTrackMilesRemaining(Vector3 position, bool toEndOfPath)
    {
        if (PathComplete) { return 0f; }
        float meters = Vector3.Distance(position, CurrentWaypoint.worldPos.Position) / TransformUtilities.UnitsPerMeter;
        if (toEndOfPath)
        {
            for (int i = WaypointIndex + 1; i < Waypoints.Count; i++)
            {
                meters += Vector3.Distance(Waypoints[i - 1].worldPos.Position, Waypoints[i].worldPos.Position) / TransformUtilities.UnitsPerMeter;
            }
        }
        return meters / Constants.NmToMeters;
    }

    // Updates the segment progress and advances once the current waypoint is reached or passed.
    public void ProgressPath(Aircraft aircraft, Vector3 position, float altitude, PlayerData playerData)
    {
        if (PathComplete) { return; }

        Waypoint current = CurrentWaypoint;
        DistanceToSegmentEndMiles = Vector3.Distance(position, current.worldPos.Position) / TransformUtilities.UnitsPerMeter / Constants.NmToMeters;
        CurrentSegmentProgress = PathHasStarted
            ? TransformUtilities.ReturnPercentAlongPath(LastWaypoint.worldPos.Position, current.worldPos.Position, position)
            : 0f;

        if (DistanceToSegmentEndMiles < waypointReachedMiles || (PathHasStarted && CurrentSegmentProgress >= 1f))
        {
            AdvanceIndex();
        }
    }

    // Highest planned altitude, at most altitudeCap when it is above 0; isFix keeps to flight-plan fixes.
    public int ReturnHighestPlannedAltInPath(int altitudeCap, bool isFix = true)
    {
        int highest = 0;
        foreach (Waypoint w in Waypoints)
        {
            if (isFix && !w.isInFlightPlan) { continue; }
            if (altitudeCap > 0 && w.plannedAlt > altitudeCap) { continue; }
            highest = Mathf.Max(highest, w.plannedAlt);
        }
        return highest;
    }

    // Lowest planned altitude, 0 when there is none.
    public int ReturnLowestPlannedAltInPath(bool ignoreZero, bool isFix)
    {
        int lowest = int.MaxValue;
        foreach (Waypoint w in Waypoints)
        {
            if (isFix && !w.isInFlightPlan) { continue; }
            if (ignoreZero && w.plannedAlt <= 0) { continue; }
            lowest = Mathf.Min(lowest, w.plannedAlt);
        }
        return lowest == int.MaxValue ? 0 : lowest;
    }

    // Next restricted waypoint from the current index (only the current one unless maxAhead); an
    // altitude of 0 or more keeps those below it (above) or at or below it.
    public Waypoint ReturnNextWaypointWithRestriction(int altitude, bool above, bool starOnly, bool maxAhead)
    {
        int last = maxAhead ? Waypoints.Count - 1 : Mathf.Min(WaypointIndex, Waypoints.Count - 1);
        for (int i = WaypointIndex; i <= last; i++)
        {
            Waypoint w = Waypoints[i];
            if (w.HasAltRestriction && (!starOnly || w.isStar) && BelowAltitude(w, altitude, above)) { return w; }
        }
        return Waypoint.invalidWaypoint;
    }

    public Waypoint ReturnNextWaypointWithPlannedAlt(int altitude, bool above, bool starOnly)
    {
        for (int i = WaypointIndex; i < Waypoints.Count; i++)
        {
            Waypoint w = Waypoints[i];
            if (w.plannedAlt > 0 && (!starOnly || w.isStar) && BelowAltitude(w, altitude, above)) { return w; }
        }
        return Waypoint.invalidWaypoint;
    }

    private static bool BelowAltitude(Waypoint w, int altitude, bool strictly)
    {
        return altitude < 0 || (strictly ? w.plannedAlt < altitude : w.plannedAlt <= altitude);
    }

    /// <summary>
    /// Descent profile worked back from the end of the path: the last waypoint sits at startAlt
    /// (finalAlt when given), each earlier one at most 1000 ft higher per 3 nm and never above
    /// maxAlt, and restrictions override. Procedure approach fixes keep their altitude unless
    /// andApproach.
    /// </summary>
    public void CalculateAltitudesOnPath(int startAlt, int maxAlt, int finalAlt = -1, bool andApproach = false)
    {
        if (Waypoints.Count == 0) { return; }

        int nextAlt = startAlt;
        for (int i = Waypoints.Count - 1; i >= 0; i--)
        {
            Waypoint w = Waypoints[i];
            int alt;
            if (i == Waypoints.Count - 1)
            {
                alt = finalAlt >= 0 ? finalAlt : startAlt;
            }
            else
            {
                float miles = TransformUtilities.WorldCoordDistanceMilesFloat(w.worldPos.worldCoord, Waypoints[i + 1].worldPos.worldCoord);
                alt = Mathf.Min(nextAlt + (int)AltitudeUtilities.ReturnAltitudeDeltaForDescentMiles(miles, descentMilesPerThousand), Mathf.Max(maxAlt, nextAlt));
            }

            if (w.isApproach && w.isProcedure && w.plannedAlt > 0 && !andApproach && i != Waypoints.Count - 1)
            {
                alt = w.plannedAlt;
            }
            else if (i != Waypoints.Count - 1 || finalAlt < 0)
            {
                alt = ApplyRestriction(w, alt);
            }

            w.plannedAlt = alt.RoundToNearestHundred();
            Waypoints[i] = w;
            nextAlt = w.plannedAlt;
        }
    }

    /// <summary>
    /// Climb profile worked forward from the departure point: startAlt there, then the climb
    /// gradient of the aircraft over the track miles, never above maxAlt nor below the previous
    /// fix, restrictions overriding.
    /// </summary>
    public void CalculateClimbAltitudesOnPath(int startAlt, int maxAlt, AircraftPerformance.AircraftPerformanceData performanceData, WorldCoordinate departureRunwayCoord)
    {
        WorldCoordinate previousCoord = departureRunwayCoord;
        int previousAlt = startAlt;
        for (int i = 0; i < Waypoints.Count; i++)
        {
            Waypoint w = Waypoints[i];
            float miles = TransformUtilities.WorldCoordDistanceMilesFloat(previousCoord, w.worldPos.worldCoord);
            int alt = Mathf.Clamp((int)AltitudeUtilities.ReturnAltForClimbMiles(previousAlt, miles, performanceData), previousAlt, Mathf.Max(maxAlt, previousAlt));
            w.plannedAlt = ApplyRestriction(w, alt).RoundToNearestHundred();
            Waypoints[i] = w;
            previousCoord = w.worldPos.worldCoord;
            previousAlt = w.plannedAlt;
        }
    }

    // Altitude moved into the waypoint's restriction.
    private static int ApplyRestriction(Waypoint w, int altitude)
    {
        switch (w.altitudeRestrictionType)
        {
            case Waypoint.AltitudeRestriction.at:
                return w.altRestrictionLower > 0 ? w.altRestrictionLower : w.altRestrictionUpper;
            case Waypoint.AltitudeRestriction.AtLower:
                return w.altRestrictionLower;
            case Waypoint.AltitudeRestriction.AboveUpper:
                return Mathf.Max(altitude, w.altRestrictionUpper);
            case Waypoint.AltitudeRestriction.AboveLower:
                return Mathf.Max(altitude, w.altRestrictionLower);
            case Waypoint.AltitudeRestriction.BelowLower:
                return Mathf.Min(altitude, w.altRestrictionLower);
            case Waypoint.AltitudeRestriction.WithinUpperLower:
                return Mathf.Clamp(altitude, Mathf.Min(w.altRestrictionLower, w.altRestrictionUpper), Mathf.Max(w.altRestrictionLower, w.altRestrictionUpper));
            default:
                return altitude;
        }
    }
}
