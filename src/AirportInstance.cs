using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Pathing;
using UnityEngine;

/// <summary>
/// Runtime side of a loaded airport: its pathing, gates, runway use, taxi traffic and the
/// aircraft currently at it.
/// </summary>
public class AirportInstance : MonoBehaviour
{
    [SerializeField]
    private AirportPathing pathing;
    [SerializeField]
    private AirportGateController gateController;
    [SerializeField]
    private StringEvent onRequestStaticAIAircraft;
    [SerializeField]
    private StringEvent onRequestGroundAIAircraft;

    private readonly List<Aircraft> aircraftAtAirport = new List<Aircraft>();

    public Airport Airport { get; private set; }
    public CommonData CommonData { get; private set; }
    public AirportPathing Pathing => pathing;
    public AirportGateController GateController => gateController;
    public AirportRunwayController RunwayController { get; private set; }
    public AirportTaxiManager TaxiManager { get; private set; } = new AirportTaxiManager();
    public TaxiReservationSystem ReservationSystem { get; private set; } = new TaxiReservationSystem();
    public CircuitManager CircuitManager { get; private set; } = new CircuitManager();
    public IntersectionManager IntersectionManager { get; private set; } = new IntersectionManager();
    public ReadOnlyCollection<Aircraft> AircraftAtAirport => aircraftAtAirport.AsReadOnly();
    public StringEvent OnRequestStaticAIAircraft => onRequestStaticAIAircraft;
    public StringEvent OnRequestGroundAIAircraft => onRequestGroundAIAircraft;
    public bool NewAtisReady { get; private set; }

    /// <summary>
    /// Binds this instance to its airport and hands the airport to every airport controller on it.
    /// </summary>
    public void SyncAirport(Airport airport, CommonData commonData)
    {
        Airport = airport;
        CommonData = commonData;
        airport.airportInstance = this;
        RunwayController = new AirportRunwayController(airport);
        foreach (IAirportController controller in GetComponentsInChildren<IAirportController>())
        {
            controller.SyncAirport(airport, this);
        }
    }

    public void RegisterAircraft(Aircraft aircraft)
    {
        if (!aircraftAtAirport.Contains(aircraft))
        {
            aircraftAtAirport.Add(aircraft);
        }
    }

    public void UnregisterAircraft(Aircraft aircraft)
    {
        aircraftAtAirport.Remove(aircraft);
    }

    public void ConsumeAtisReady()
    {
        NewAtisReady = false;
    }

    public bool ReturnAtisRelevant()
    {
        throw new NotImplementedException("issue 8");
    }

    public List<Aircraft> ReturnAircraftWaitingToCrossTargetRunway(string runwayId, float distance)
    {
        throw new NotImplementedException("issue 7");
    }
}
