/*
 * Holds the runtime state of one airport once SyncAirport binds it to an Airport and CommonData.
 * The ATIS methods and the runway controller read those values, and Update does nothing until they
 * are set. Each frame it advances circuit legs and releases aircraft that have finished crossing a
 * runway. Aircraft register when they arrive and unregister when they leave, and unregistering
 * also clears them from the runway bookkeeping. NewAtisCycle raises NewAtisReady, which stays set
 * until ConsumeAtisReady clears it.
 */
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

    /// <summary>
    /// Holds each aircraft at most once, because RegisterAircraft checks for duplicates.
    /// </summary>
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
        // The runway controller reads CommonData through airport.airportInstance, so this back
        // link must be set before Update calls ReleaseCrossedAircraft.
        airport.airportInstance = this;
        // A fresh controller on each sync drops all earlier runway lists, queues and wake records.
        RunwayController = new AirportRunwayController(airport);
        foreach (IAirportController controller in GetComponentsInChildren<IAirportController>())
        {
            controller.SyncAirport(airport, this);
        }
    }

    private void Update()
    {
        // Until SyncAirport runs, RunwayController is null, so this guard also prevents a null
        // dereference.
        if (Airport != null)
        {
            CircuitManager.UpdateLegs(Airport);
            RunwayController.ReleaseCrossedAircraft();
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
        // The null check lets an aircraft be unregistered before the airport is synced.
        RunwayController?.CleanupOnAircraftRemoval(aircraft);
    }

    public void ConsumeAtisReady()
    {
        NewAtisReady = false;
    }

    /// <summary>
    /// A new ATIS cycle: the next information letter is current, read from the new observation.
    /// </summary>
    public void NewAtisCycle()
    {
        List<PhoneticAlphabet.AlphabetPairs> alphabet = CommonData.PhoneticAlphabet.AlphabetData;
        // The index wraps after the last letter: with N letters, index N-1 becomes 0.
        Airport.atisInformationIndex = (Airport.atisInformationIndex + 1) % alphabet.Count;
        Airport.atisInformationLetter = alphabet[Airport.atisInformationIndex].letter;
        Airport.atisInformationPhonetic = alphabet[Airport.atisInformationIndex].code;
        // Renders the simulator's zulu time as hours and minutes, so 49500 seconds gives "13:45".
        Airport.atisInformationTime = TimeSpan.FromSeconds(CommonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
        Airport.GenerateAtis(CommonData);
        // The flag is raised only after GenerateAtis, so anyone who sees it reads the finished
        // broadcast.
        NewAtisReady = true;
    }

    // The player needs the update when it departs from or flies to this airport.
    public bool ReturnAtisRelevant()
    {
        // With no player aircraft or no flight plan, the ATIS is never relevant.
        FlightPlan plan = CommonData.PlayerData.playerAircraft?.FlightPlan;
        return plan != null && (plan.planDepartureIcao == Airport.icaoId || plan.planDestinationIcao == Airport.icaoId);
    }

    /// <summary>
    /// Aircraft waiting to cross the runway (either end) within distance metres of their hold short.
    /// </summary>
    public List<Aircraft> ReturnAircraftWaitingToCrossTargetRunway(string runwayId, float distance)
    {
        // If the runway id is unknown, runway stays null and only hold shorts naming this exact id
        // match.
        Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway);
        return aircraftAtAirport.FindAll(aircraft =>
        {
            if (!aircraft.AircraftStateFlags.isWaitingRunwayCrossing || aircraft.TaxiReadback == null || aircraft.TaxiReadback.runwayHoldShorts.Count == 0)
            {
                return false;
            }

            // Only the aircraft's next hold short counts, so a later crossing of this runway does
            // not qualify.
            RunwayHoldShort holdShort = aircraft.TaxiReadback.runwayHoldShorts[0];
            bool sameRunway = holdShort.RunwayIdentifier == runwayId || (runway != null && holdShort.RunwayIdentifier == runway.reverseRunwayIdentifier);
            return sameRunway && PositionUtilities.DistanceWithinMeters(distance, aircraft.WorldPosition.Position, holdShort.HoldShortPos);
        });
    }
}
