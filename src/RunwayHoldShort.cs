using System;
using System.Collections.Generic;
using Pathing;
using UnityEngine;

/// <summary>
/// A runway hold-short on a taxi route: the runway it protects and the points from the hold to
/// the runway.
/// </summary>
public class RunwayHoldShort
{
    public string RunwayIdentifier { get; set; }
    public Vector3 HoldShortPos { get; set; }
    public Guid TaxiPointInstanceId { get; set; }
    public RunwayPath RunwayPathTarget { get; set; }
    public List<PathPoint> PathToRunway { get; set; } = new List<PathPoint>();

    public struct PathPoint
    {
        public TaxiPoint point;
    }
}
