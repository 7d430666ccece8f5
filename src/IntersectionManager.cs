using System.Collections.Generic;
using System.Linq;
using Pathing;

/// <summary>
/// The intersections from which an aircraft may depart on a runway.
/// </summary>
public class IntersectionManager
{
    // Hold shorts of the runway away from its threshold, by taxiway, with the runway length left and
    // at least the aircraft's takeoff minimum.
    public List<IntersectionDeparturePoint> GetIntersectionsForAircraft(string runwayId, Aircraft aircraft)
    {
        List<IntersectionDeparturePoint> points = new List<IntersectionDeparturePoint>();
        Airport airport = aircraft.ReturnClosestAirport();
        RunwayPath runwayPath = airport?.airportInstance?.Pathing.ReturnRunwayPathById(runwayId);
        if (runwayPath == null || !airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway)) { return points; }

        int requiredFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
        foreach (TaxiPoint holdShort in airport.airportInstance.Pathing.PathCalculator.ReturnHoldShortsForRunway(runwayId))
        {
            string taxiway = holdShort.Connections.Select(c => c.icao).FirstOrDefault(name => !string.IsNullOrEmpty(name) && !name.Contains("/"));
            int remainingFeet = runwayPath.CalculateRemainingFeetFromPoint(runwayId, holdShort.Position);
            if (taxiway == null || remainingFeet >= runway.lengthFeet * 0.95f || remainingFeet < requiredFeet || points.Any(p => p.taxiwayIcao == taxiway)) { continue; }
            points.Add(new IntersectionDeparturePoint { taxiwayIcao = taxiway, remainingFeet = remainingFeet, holdShortPosition = holdShort.Position });
        }

        return points.OrderByDescending(p => p.remainingFeet).ToList();
    }
}
