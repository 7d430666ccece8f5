/*
 * Drives one traffic aircraft through its flight phases. On first use, PushFlightState creates the
 * seven top-level state objects; each call then exits the current state, clears its substates and
 * enters the requested one. Update ticks whichever state is current each frame, and nothing ticks
 * before the first push. The states reach the rest of the aircraft through this controller: its
 * serialized collaborators, radio tuning and ATC request helpers, taxi routes computed at the
 * nearest airport and handed to the spline controller, and the flight spline registered in the
 * shared FlightSplineDB.
 */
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
        /// <summary>
        /// This is recomputed from the aircraft's closest airport on every access, so several uses
        /// in one method may see different airports as the aircraft moves.
        /// </summary>
        public Airport CurrentAirport => aircraft.ReturnClosestAirport();

        public bool DebugIgnoreComms { get; private set; }
        public bool DebugHoldAircraft => debugHoldAircraft;

        /// <summary>
        /// Both values start as WaitingForSpawn, so before the first push the previous and current
        /// states are the same.
        /// </summary>
        public FlightState CurrentFlightState { get; private set; } = FlightState.WaitingForSpawn;
        public FlightState PreviousFlightState { get; private set; } = FlightState.WaitingForSpawn;
        public TrafficLogicTopStateBase CurrentLogicState { get; private set; }
        public string Substate => (CurrentLogicState as StateMachineStateBase)?.SubstateName;

        public void SetDebugIgnoreCommsState(bool value) => DebugIgnoreComms = value;

        public void PushFlightState(FlightState flightState)
        {
            // The state objects are built once and then reused, so each one keeps its fields
            // across visits, and OnEnter has to reset whatever a fresh visit needs.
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
                // OnExit runs before substates are cleared and before the state fields change, so
                // during exit the state is still the current one.
                CurrentLogicState.OnExit();
                (CurrentLogicState as StateMachineStateBase)?.ClearSubstate();
            }
            PreviousFlightState = CurrentFlightState;
            CurrentFlightState = flightState;
            // Pushing the current state again runs its OnExit and OnEnter, and sets
            // PreviousFlightState to that same state.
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
            // Clearing both flags ends the exchange, so later calls return false until another
            // exchange completes.
            if (!flags.trafficCommunicationComplete) return false;
            flags.trafficCommunicationComplete = false;
            flags.trafficCommunicationStarted = false;
            return true;
        }

        /// <summary>
        /// Says the aircraft's request on its tuned frequency and hands the request to that controller; false while the frequency is busy
        /// (or, with offeredOnly, while the controller does not offer the call).
        /// </summary>
        public bool TrySubmitRequestAction<T>(bool offeredOnly = false) where T : AICommunicationSystem.PlayerAction
        {
            AICommunicationSystem.ControllerAI controller = aircraft.TunedControllerAI;
            // A request is only made while a controller is tuned, its radio is ready and it is in
            // the Evaluating state. At any other time the method returns false, and callers retry
            // on a later tick.
            if (!controller || !controller.RadioCommsReady || controller.State != AICommunicationSystem.ControllerAI.AIState.Evaluating) return false;
            // The action as the controller offers it (with its arguments), else the plain request unless only an offered one will do.
            AICommunicationSystem.PlayerAction action = controller.TryReturnAction<T>(aircraft);
            if (action == null && offeredOnly) return false;
            // The fallback builds T through a constructor that takes the aircraft and the common
            // data. A T without such a constructor throws at runtime.
            action ??= (AICommunicationSystem.PlayerAction)Activator.CreateInstance(typeof(T), aircraft, commonData);
            AICommunicationSystem.AtcRequestBase request = action.ReturnRequest();
            // The spoken call, a random phrase from the action's transmission, is submitted before
            // the request is queued.
            controller.SubmitTrafficCommunication(aircraft, new AICommunicationSystem.GenericPlayerAutoScript(aircraft, controller, false, action.transmission.ReturnRandomPhrase()));
            controller.AddRequest(request);
            return true;
        }

        public bool GenerateTaxiPathToRunway(string runwayId, bool isTaxiNextState, bool useExtendedThreshold)
        {
            AirportInstance instance = CurrentAirport?.airportInstance;
            // The method fails when there is no airport instance or the airport has no runway with
            // this id.
            if (instance == null || !CurrentAirport.runwaysById.ContainsKey(runwayId)) return false;
            Pathing.RunwayPath runwayPath = instance.Pathing.ReturnRunwayPathById(runwayId);
            Vector3 position = aircraft.transform.position;
            Vector3 entry = aircraft.ValidatedRunwayEntryPoint;
            // An earlier validated entry point is reused unless it is unset (the zero vector) or
            // the extended threshold is requested. Otherwise the first listed taxi entry point is
            // used, or the closest point within the extended runway when there is no entry point
            // or the extended threshold is requested.
            if (entry == Vector3.zero || useExtendedThreshold)
            {
                List<Vector3> entries = runwayPath.ReturnAllTaxiEntryPoints(runwayId, position);
                entry = useExtendedThreshold || entries.Count == 0 ? runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, position) : entries[0];
            }
            TaxiReadback readback = instance.Pathing.PathCalculator.ReturnTaxiReadback(position, entry, runwayId, aircraft.RunwayIdCrossingsIssued, Pathing.TaxiDirection.Outgoing,
                Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
            // On failure, nothing on the aircraft or the spline controller has been changed.
            if (readback == null || readback.taxiPointPath.Count == 0) return false;
            aircraft.SetTaxiReadback(readback);
            aircraft.AircraftStateFlags.assignedRunway = runwayId;
            // The aircraft stops at the last hold short for this runway in the path, or at the
            // route's final point when there is none.
            aircraft.AircraftStateFlags.finalTaxiPoint = readback.ReturnFinalHoldShortInPath(runwayId) ?? readback.taxiPointPath[^1];
            splineController.SetTaxiPath(readback, runwayId);
            return true;
        }

        public void GeneratePathToGate(GateDetails gate)
        {
            AirportInstance instance = CurrentAirport.airportInstance;
            TaxiReadback readback = instance.Pathing.PathCalculator.ReturnTaxiReadback(aircraft.transform.position, gate.Position, "", aircraft.RunwayIdCrossingsIssued,
                Pathing.TaxiDirection.Incoming);
            // Unlike the runway version, this returns no result and accepts an empty route, which
            // leaves finalTaxiPoint null.
            if (readback == null) return;
            aircraft.SetTaxiReadback(readback);
            aircraft.AircraftStateFlags.finalTaxiPoint = readback.taxiPointPath.Count > 0 ? readback.taxiPointPath[^1] : null;
            splineController.SetTaxiPath(readback, null);
        }

        public bool TryTuneGround() => TryTune(Frequency.Ground) || TryTune(Frequency.Tower);

        public bool TryTuneTower() => TryTune(Frequency.Tower);

        public bool TryTuneDeparture() => CurrentAirport != null && TryTune(CurrentAirport.GetDepartureFrequencyType());

        private bool TryTune(Frequency frequency)
        {
            CommDetails comm = CurrentAirport?.ReturnCommDetailsByFrequency(frequency, aircraft.FlightPlan.planDepartRunway);
            if (comm == null) return false;
            // Already being on this frequency counts as success without tuning again.
            if (aircraft.TunedControllerAI && aircraft.TunedControllerAI.CommDetails.commValue == comm.commValue) return true;
            TryTuneFrequency(comm.commValue);
            // Success means the aircraft has some controller after the attempt, not that the
            // controller changed.
            return aircraft.TunedControllerAI;
        }

        public void TryTuneFrequency(string comm)
        {
            if (string.IsNullOrEmpty(comm)) return;
            // The common data's callback resolves the frequency to a controller; when it finds
            // none, the current controller is kept.
            AICommunicationSystem.ControllerAI controller = commonData.OnFrequencyRequestByComm.Invoke(aircraft, comm);
            if (controller) aircraft.SetControllerAI(controller);
        }

        public void TrySetTransponder()
        {
            aircraft.AircraftData.SetTransponderValue(aircraft.FlightPlan.squawkCode);
        }

        public void UpdateFlightSpline(FlightSplineGenerator.FlightSplineData splineData)
        {
            // The spline is removed from the shared database before it is reinitialised and added
            // back, so it is registered at most once.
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
            // The reservation system may be absent, in which case only the blockers are cleared.
            instance.ReservationSystem?.ReleaseReservation(aircraft);
        }
    }
}
