using System;
using System.Collections.Generic;
using Pathing;
using UnityEngine;

/// <summary>
/// The taxi path each aircraft has reserved, used to sequence aircraft whose paths meet.
/// </summary>
public class TaxiReservationSystem
{
    private readonly Dictionary<Aircraft, List<TaxiPoint>> reservations = new Dictionary<Aircraft, List<TaxiPoint>>();
    // Aircraft in the order they go first where their paths meet.
    private readonly List<Aircraft> priority = new List<Aircraft>();

    public void UpdateReservationPath(Aircraft aircraft, List<TaxiPoint> path)
    {
        reservations[aircraft] = path;
        if (!priority.Contains(aircraft))
        {
            priority.Add(aircraft);
        }
    }

    public void ReleaseReservation(Aircraft aircraft)
    {
        reservations.Remove(aircraft);
        priority.Remove(aircraft);
    }

    public List<TaxiPoint> ReturnReservationPath(Aircraft aircraft)
    {
        reservations.TryGetValue(aircraft, out List<TaxiPoint> path);
        return path;
    }

    /// <summary>
    /// Of two aircraft, the one with the shorter reserved path (null when neither has one).
    /// </summary>
    public Aircraft ReturnShortestOfTwoReservations(Aircraft first, Aircraft second)
    {
        List<TaxiPoint> firstPath = ReturnReservationPath(first);
        List<TaxiPoint> secondPath = ReturnReservationPath(second);
        if (firstPath == null)
        {
            return secondPath == null ? null : second;
        }

        return secondPath == null || firstPath.Count <= secondPath.Count ? first : second;
    }

    /// <summary>
    /// The first point of the aircraft's reserved path that an aircraft going before it has
    /// reserved too: that aircraft, the point's position and the point; nulls when there is none.
    /// </summary>
    public (Aircraft, Vector3, TaxiPoint) ReturnNextHoldPoint(Aircraft aircraft)
    {
        List<TaxiPoint> path = ReturnReservationPath(aircraft);
        if (path != null)
        {
            List<Aircraft> ahead = priority.GetRange(0, Math.Max(0, priority.IndexOf(aircraft)));
            foreach (TaxiPoint point in path)
            {
                Aircraft other = ahead.Find(a => reservations[a].Contains(point));
                if (other != null)
                {
                    return (other, point.Position, point);
                }
            }
        }

        return (null, Vector3.zero, null);
    }

    /// <summary>
    /// Lets the aircraft go before the target when it reaches their first shared point in fewer
    /// points than the target does.
    /// </summary>
    public bool TrySwapReservationWithTargetAircraft(Aircraft aircraft, Aircraft targetAircraft)
    {
        List<TaxiPoint> path = ReturnReservationPath(aircraft);
        List<TaxiPoint> targetPath = ReturnReservationPath(targetAircraft);
        TaxiPoint shared = path?.Find(point => targetPath != null && targetPath.Contains(point));
        if (shared == null || path.IndexOf(shared) >= targetPath.IndexOf(shared))
        {
            return false;
        }

        priority.Remove(aircraft);
        priority.Insert(Math.Max(0, priority.IndexOf(targetAircraft)), aircraft);
        return true;
    }

    /// <summary>
    /// True when the two paths come into the point from different points.
    /// </summary>
    public bool IsTrueMergePoint(Aircraft aircraft, Aircraft otherAircraft, TaxiPoint point)
    {
        return ReturnPointBefore(ReturnReservationPath(aircraft), point) != ReturnPointBefore(ReturnReservationPath(otherAircraft), point);
    }

    private static TaxiPoint ReturnPointBefore(List<TaxiPoint> path, TaxiPoint point)
    {
        int index = path == null ? -1 : path.IndexOf(point);
        return index > 0 ? path[index - 1] : null;
    }

    /// <summary>
    /// An aircraft just pushed back goes before all others.
    /// </summary>
    public void PromoteAfterPushback(Aircraft aircraft)
    {
        if (reservations.ContainsKey(aircraft))
        {
            priority.Remove(aircraft);
            priority.Insert(0, aircraft);
        }
    }
}
