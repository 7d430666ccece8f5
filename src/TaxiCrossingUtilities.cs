using System;
using System.Collections.Generic;
using Pathing;

/// <summary>
/// Checks for aircraft crossing or entering a runway on their taxi route.
/// </summary>
public static class TaxiCrossingUtilities
{
    public static bool CheckExitRoomFromPath(List<TaxiPoint> path, int exitIndex, RunwayPath runwayPath, float checkDistance, List<RunwayDetails> runways, TaxiReservationSystem reservationSystem, Aircraft aircraft, bool reserveDistance)
    {
        throw new NotImplementedException("issue 7");
    }
}
