using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Areas of the apron held by an aircraft (for example its pushback arc) that other taxiing
/// aircraft must not enter.
/// </summary>
public class AirportTaxiManager
{
    private readonly List<TaxiBlocker> taxiBlockers = new List<TaxiBlocker>();

    public void AddTaxiBlocker(Aircraft aircraft, WorldPosition position, bool isPermanent, float radiusMeters)
    {
        taxiBlockers.Add(new TaxiBlocker { blockingAircraft = aircraft, position = position, isPermanent = isPermanent, radiusMeters = radiusMeters });
    }

    public void ClearTaxiBlockers(Aircraft aircraft)
    {
        taxiBlockers.RemoveAll(blocker => blocker.blockingAircraft == aircraft);
    }

    /// <summary>
    /// The first blocker of another aircraft that covers the position.
    /// </summary>
    public (bool collision, TaxiBlocker blocker) DetectCollision(Aircraft aircraft, Vector3 position)
    {
        foreach (TaxiBlocker blocker in taxiBlockers)
        {
            if (blocker.blockingAircraft != aircraft && DetectCollisionSingleBlocker(position, blocker))
            {
                return (true, blocker);
            }
        }

        return (false, null);
    }

    public bool DetectCollisionSingleBlocker(Vector3 position, TaxiBlocker blocker)
    {
        return taxiBlockers.Contains(blocker) && PositionUtilities.DistanceWithinMeters(blocker.radiusMeters, position, blocker.position.Position);
    }

    public class TaxiBlocker
    {
        public Aircraft blockingAircraft;
        public WorldPosition position;
        public bool isPermanent;
        public float radiusMeters;
    }
}
