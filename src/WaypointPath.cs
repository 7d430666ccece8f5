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

    public int ReturnHighestPlannedAltInPath(int altitudeCap, bool isFix = true)
    {
        throw new NotImplementedException("issue 6");
    }

    public int ReturnLowestPlannedAltInPath(bool ignoreZero, bool isFix)
    {
        throw new NotImplementedException("issue 6");
    }

    public Waypoint ReturnNextWaypointWithRestriction(int altitude, bool above, bool starOnly, bool maxAhead)
    {
        throw new NotImplementedException("issue 6");
    }

    public Waypoint ReturnNextWaypointWithPlannedAlt(int altitude, bool above, bool starOnly)
    {
        throw new NotImplementedException("issue 6");
    }

    public void CalculateAltitudesOnPath(int startAlt, int maxAlt, int finalAlt = -1, bool andApproach = false)
    {
        throw new NotImplementedException("issue 6");
    }

    public void CalculateClimbAltitudesOnPath(int startAlt, int maxAlt, AircraftPerformance.AircraftPerformanceData performanceData, WorldCoordinate departureRunwayCoord)
    {
        throw new NotImplementedException("issue 6");
    }
}
