using System.Collections.Generic;
using Pathing;

/// <summary>
/// Checks for aircraft crossing or entering a runway on their taxi route.
/// </summary>
public static class TaxiCrossingUtilities
{
    /// <summary>
    /// True when, past the runway crossed from exitIndex, the route has checkDistance metres that
    /// lie on no other runway and hold no other aircraft on the ground. With reserveDistance the
    /// route is reserved for the aircraft.
    /// </summary>
    public static bool CheckExitRoomFromPath(List<TaxiPoint> path, int exitIndex, RunwayPath runwayPath, float checkDistance, List<RunwayDetails> runways, TaxiReservationSystem reservationSystem, Aircraft aircraft, bool reserveDistance)
    {
        // The first point past the crossed runway and its hold shorts.
        int i = exitIndex;
        while (i < path.Count && (path[i].RunwayHoldShortTarget == runwayPath || path[i].PointWithinRunways.Contains(runwayPath)))
        {
            i++;
        }

        if (i >= path.Count)
        {
            return true;
        }

        TaxiPoint exit = path[i - 1];
        AirportInstance airportInstance = exit.AirportInstance;
        float walked = 0f;
        for (int j = i - 1; j < path.Count && walked <= checkDistance; j++)
        {
            if (j > i - 1)
            {
                walked += UnityEngine.Vector3.Distance(path[j - 1].Position, path[j].Position) / TransformUtilities.UnitsPerMeter;
            }

            if (j >= i && path[j].IsPointWithinRunway)
            {
                return false;
            }

            foreach (Aircraft other in airportInstance.AircraftAtAirport)
            {
                if (other != aircraft && other.AircraftData.IsOnGround
                    && PositionUtilities.DistanceWithinMeters(checkDistance + other.AircraftData.AircraftLengthMeters * 0.5f, other.WorldPosition.Position, path[j].Position))
                {
                    return false;
                }
            }
        }

        if (reserveDistance)
        {
            reservationSystem.UpdateReservationPath(aircraft, path);
        }

        return true;
    }
}
