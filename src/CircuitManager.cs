using System.Collections.Generic;
using AICommunicationSystem.VFR;
using UnityEngine;

/// <summary>
/// The VFR aircraft flying circuits at an airport, in joining order per runway.
/// </summary>
public class CircuitManager
{
    private readonly List<CircuitAircraft> circuitAircraft = new List<CircuitAircraft>();

    public void RegisterCircuitAircraft(Aircraft aircraft, string runwayId)
    {
        UnregisterCircuitAircraft(aircraft);
        circuitAircraft.Add(new CircuitAircraft(aircraft, runwayId));
    }

    public void UnregisterCircuitAircraft(Aircraft aircraft)
    {
        circuitAircraft.RemoveAll(x => x.Aircraft == aircraft);
    }

    public List<CircuitAircraft> GetCircuitAircraft(string runwayId)
    {
        return circuitAircraft.FindAll(x => x.RunwayId == runwayId);
    }

    /// <summary>
    /// 1 for the first aircraft in the runway's circuit; 0 when the aircraft is not in it.
    /// </summary>
    public int GetQueuePosition(Aircraft aircraft, string runwayId)
    {
        return GetCircuitAircraft(runwayId).FindIndex(x => x.Aircraft == aircraft) + 1;
    }

    public CircuitLeg GetCircuitLeg(Aircraft aircraft, string runwayId)
    {
        CircuitAircraft entry = circuitAircraft.Find(x => x.Aircraft == aircraft && x.RunwayId == runwayId);
        return entry == null ? CircuitLeg.None : entry.CurrentLeg;
    }

    /// <summary>
    /// Writes each circuit aircraft's leg, worked out from its position, into its state flags.
    /// </summary>
    public void UpdateLegs(Airport airport)
    {
        foreach (CircuitAircraft entry in circuitAircraft)
        {
            if (entry.Aircraft != null)
                entry.Aircraft.AircraftStateFlags.lastKnownCircuitLeg = ReturnLegFromPosition(entry.Aircraft, airport, entry.RunwayId);
        }
    }

    /// <summary>
    /// Near the extended centreline: final before the threshold, upwind past it. On the circuit
    /// side: downwind when heading against the runway, otherwise base before the threshold and
    /// crosswind beyond the far end. The dead side gives None.
    /// </summary>
    public static CircuitLeg ReturnLegFromPosition(Aircraft aircraft, Airport airport, string runwayId)
    {
        if (airport == null || string.IsNullOrEmpty(runwayId) || !airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
            return CircuitLeg.None;

        WorldCoordinate threshold = runway.ReturnLandCoord();
        WorldCoordinate end = runway.ReturnEndCoord();
        WorldCoordinate position = aircraft.WorldPosition.worldCoord;
        float runwayBearing = TransformUtilities.WorldCoordBearingBetween(threshold, end);
        float lengthMiles = TransformUtilities.WorldCoordDistanceMilesFloat(threshold, end);
        float miles = TransformUtilities.WorldCoordDistanceMilesFloat(threshold, position);
        float offset = Mathf.DeltaAngle(runwayBearing, TransformUtilities.WorldCoordBearingBetween(threshold, position)) * Mathf.Deg2Rad;
        float along = miles * Mathf.Cos(offset);
        float side = miles * Mathf.Sin(offset);

        string direction = aircraft.AircraftStateFlags.overrideCircuitDirection;
        if (string.IsNullOrEmpty(direction)) direction = airport.GetCircuitDirection(runwayId);
        if (direction == "left") side = -side;

        if (Mathf.Abs(side) < 0.4f) return along < 0f ? CircuitLeg.Final : CircuitLeg.Upwind;
        if (side < 0f) return CircuitLeg.None;
        if (Mathf.Abs(Mathf.DeltaAngle(runwayBearing, aircraft.AircraftData.HeadingTrue)) > 135f) return CircuitLeg.Downwind;
        return along < lengthMiles / 2f ? CircuitLeg.Base : CircuitLeg.Crosswind;
    }

    public class CircuitAircraft
    {
        public Aircraft Aircraft { get; }
        public string RunwayId { get; }
        public CircuitLeg CurrentLeg => Aircraft == null ? CircuitLeg.None : Aircraft.AircraftStateFlags.lastKnownCircuitLeg;

        public CircuitAircraft(Aircraft aircraft, string runwayId)
        {
            Aircraft = aircraft;
            RunwayId = runwayId;
        }
    }
}
