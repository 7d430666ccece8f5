/*
 * Keeps one shared list of flight splines. AddSpline ignores a spline already present, and
 * RemoveSpline of an absent one does nothing. Splines is a read-only view of the live list.
 */
using System.Collections.Generic;

/// <summary>
/// Registry of the flight splines currently flown.
/// </summary>
public class FlightSplineDB : Singleton<FlightSplineDB>
{
    private readonly List<FlightSpline> splines = new List<FlightSpline>();

    public IReadOnlyList<FlightSpline> Splines => splines;

    public void AddSpline(FlightSpline spline)
    {
        if (!splines.Contains(spline)) { splines.Add(spline); }
    }

    public void RemoveSpline(FlightSpline spline)
    {
        splines.Remove(spline);
    }
}
