using System;
using System.Collections.Generic;
using Pathing;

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

    public bool ReturnRunwayBacktrack(RunwayDetails runway, PlayerData playerData)
    {
        throw new NotImplementedException("issue 7");
    }
}
