using System.Collections.Generic;
using Pathing;
using UnityEngine;

/// <summary>
/// A computed taxi route: its points, taxiway names, runway hold-shorts and A* cost.
/// </summary>
public class TaxiReadback
{
    public List<TaxiPoint> taxiPointPath = new List<TaxiPoint>();
    public List<string> taxiIcao = new List<string>();
    public List<RunwayHoldShort> runwayHoldShorts = new List<RunwayHoldShort>();
    public bool targetRunwayHasHoldShort;
    public float pathCost;
    public List<float> pathNodeGCosts = new List<float>();

    /// <summary>
    /// The last hold-short point in the path that protects the given runway, or null.
    /// </summary>
    public TaxiPoint ReturnFinalHoldShortInPath(string runwayId)
    {
        return taxiPointPath.FindLast(point => point != null && point.IsRunwayHoldShort && point.RunwayHoldShortTarget != null && point.RunwayHoldShortTarget.RunwayPathContainsIdentifier(runwayId));
    }

    /// <summary>
    /// True when the route reaches the runway more than 100 m past its threshold area, so the
    /// aircraft must backtrack for a full-length departure.
    /// </summary>
    public bool ReturnRunwayBacktrack(RunwayDetails runway, PlayerData playerData)
    {
        if (taxiPointPath.Count == 0)
        {
            return false;
        }

        Vector3 start = runway.ReturnStartPos(playerData);
        Vector3 axis = runway.ReturnEndPos(playerData) - start;
        if (axis.sqrMagnitude <= 0f)
        {
            return false;
        }

        float alongMeters = Vector3.Dot(taxiPointPath[taxiPointPath.Count - 1].Position - start, axis.normalized) / TransformUtilities.UnitsPerMeter;
        // thresholdLength is stored in decimetres.
        return alongMeters > runway.thresholdLength * 0.1f + 100f;
    }
}
