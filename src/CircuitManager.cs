using System.Collections.Generic;
using AICommunicationSystem.VFR;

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
