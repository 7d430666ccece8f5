using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Per-aircraft owner of the traffic state machine: holds the top state, switches it through
    /// PushFlightState and ticks it every frame.
    /// </summary>
    public class TrafficLogicController : MonoBehaviour
    {
        [SerializeField] private Aircraft aircraft;
        [SerializeField] private CommonData commonData;
        [SerializeField] private TrafficSplineController splineController;
        [SerializeField] private AircraftVelocityController velocityController;
        [SerializeField] private PushbackTugController pushbackTugController;
        [SerializeField] private TaxiProfile taxiProfile;
        [SerializeField] private bool debugHoldAircraft;

        private Dictionary<FlightState, TrafficLogicTopStateBase> states;
        private readonly FlightSpline flightSpline = new FlightSpline();

        public Aircraft Aircraft => aircraft;
        public CommonData CommonData => commonData;
        public PlayerData PlayerData => commonData.PlayerData;
        public TrafficSplineController SplineController => splineController;
        public AircraftVelocityController VelocityController => velocityController;
        public PushbackTugController PushbackTugController => pushbackTugController;
        public TaxiProfile TaxiProfile => taxiProfile;
        public FlightSpline FlightSpline => flightSpline;
        public Airport CurrentAirport => aircraft.ReturnClosestAirport();

        public bool DebugIgnoreComms { get; private set; }
        public bool DebugHoldAircraft => debugHoldAircraft;

        public FlightState CurrentFlightState { get; private set; } = FlightState.WaitingForSpawn;
        public TrafficLogicTopStateBase CurrentLogicState { get; private set; }
        public string Substate => (CurrentLogicState as StateMachineStateBase)?.SubstateName;

        public void SetDebugIgnoreCommsState(bool value) => DebugIgnoreComms = value;

        public void PushFlightState(FlightState flightState)
        {
            states ??= new Dictionary<FlightState, TrafficLogicTopStateBase>
            {
                { FlightState.WaitingForSpawn, new TrafficWaitingForSpawnState(this) },
                { FlightState.Parked, new TrafficParkedState(this) },
                { FlightState.IFRClearance, new TrafficIFRClearanceState(this) },
                { FlightState.Pushback, new TrafficPushbackState(this) },
                { FlightState.Taxi, new TrafficTaxiState(this) },
                { FlightState.Takeoff, new TrafficTakeoffState(this) },
                { FlightState.Flight, new TrafficFlightState(this) }
            };

            if (CurrentLogicState != null)
            {
                CurrentLogicState.OnExit();
                (CurrentLogicState as StateMachineStateBase)?.ClearSubstate();
            }
            CurrentFlightState = flightState;
            CurrentLogicState = states[flightState];
            CurrentLogicState.OnEnter();
        }

        private void Update()
        {
            CurrentLogicState?.OnTick();
        }

        /// <summary>
        /// Consumes the end of the current radio exchange; true once per completed exchange.
        /// </summary>
        public bool ReturnAndConsumeCommunicationComplete()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.trafficCommunicationComplete) return false;
            flags.trafficCommunicationComplete = false;
            flags.trafficCommunicationStarted = false;
            return true;
        }

        public bool TrySubmitRequestAction<T>()
        {
            throw new NotImplementedException("issue 11");
        }

        public bool GenerateTaxiPathToRunway(string runwayId, bool isTaxiNextState, bool useExtendedThreshold)
        {
            throw new NotImplementedException("issue 11");
        }

        public void GeneratePathToGate(GateDetails gate)
        {
            throw new NotImplementedException("issue 11");
        }

        public bool TryTuneGround()
        {
            throw new NotImplementedException("issue 11");
        }

        public bool TryTuneTower()
        {
            throw new NotImplementedException("issue 11");
        }

        public void TryTuneFrequency(string comm)
        {
            throw new NotImplementedException("issue 11");
        }

        public void TrySetTransponder()
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateFlightSpline(FlightSplineGenerator.FlightSplineData splineData)
        {
            if (!flightSpline.IsEmpty)
                Singleton<FlightSplineDB>.main.RemoveSpline(flightSpline);
            flightSpline.Initialize(splineData);
            Singleton<FlightSplineDB>.main.AddSpline(flightSpline);
        }

        public void ClearFlightSpline()
        {
            if (flightSpline.IsEmpty) return;
            Singleton<FlightSplineDB>.main.RemoveSpline(flightSpline);
            flightSpline.Clear();
        }

        /// <summary>
        /// Drops this aircraft's taxi blockers and reservations at its airport.
        /// </summary>
        public void UnregisterAircraftTaxiMap()
        {
            AirportInstance instance = CurrentAirport?.airportInstance;
            if (instance == null) return;
            instance.TaxiManager.ClearTaxiBlockers(aircraft);
            instance.ReservationSystem?.ReleaseReservation(aircraft);
        }
    }
}
