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

    public void UpdateReservationPath(Aircraft aircraft, List<TaxiPoint> path)
    {
        reservations[aircraft] = path;
    }

    public void ReleaseReservation(Aircraft aircraft)
    {
        reservations.Remove(aircraft);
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

    public (Aircraft, Vector3, TaxiPoint) ReturnNextHoldPoint(Aircraft aircraft)
    {
        throw new NotImplementedException("issue 4");
    }

    public bool TrySwapReservationWithTargetAircraft(Aircraft aircraft, Aircraft targetAircraft)
    {
        throw new NotImplementedException("issue 4");
    }

    public bool IsTrueMergePoint(Aircraft aircraft, Aircraft otherAircraft, TaxiPoint point)
    {
        throw new NotImplementedException("issue 4");
    }

    public void PromoteAfterPushback(Aircraft aircraft)
    {
        throw new NotImplementedException("issue 4");
    }
}
