/*
 * Flies the final approach on the tower frequency, then rolls out on the runway and hands over to
 * taxi. On entry it sets the approach flags, lowers the gear and, at the player's airport,
 * registers the aircraft as approaching its assigned runway. Each tick it flies the spline until
 * touchdown, then decelerates in a straight line. At vacating speed it waits while a cleared
 * arrival is still on tower at an airport with ground, then assigns a gate if none is set and
 * switches to the taxi flight state.
 */
using AICommunicationSystem.IFR;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Final approach on the tower frequency, touchdown and the landing roll; then taxi to a gate.
    /// </summary>
    public class LandFlightState : TrafficLogicStateBase
    {
        /// <summary>
        /// Rollout deceleration and vacating speed, both in metres per second.
        /// </summary>
        private const float rollDeceleration = 2.5f;
        private const float vacateSpeed = 10f;

        private readonly IStateMachine parentStateMachine;
        private Vector3 rollDirection;
        /// <summary>
        /// A negative rollSpeed marks the airborne phase; touchdown replaces it with the landing
        /// speed.
        /// </summary>
        private float rollSpeed;
        private bool checkedIn;

        public LandFlightState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            Flags.isOnApproach = true;
            Flags.isLandingPhase = true;
            rollSpeed = -1f;
            checkedIn = false;
            Airport destination = aircraft.ReturnDestinationAirport();
            // On final to the player's airport the arrival is the runway's incoming traffic.
            if (destination != null && destination.isPlayerAirport)
                destination.airportInstance.RunwayController.TryAddAircraftToApproaching(Flags.assignedRunway, aircraft);
            CommDetails tower = destination?.ReturnCommDetailsByFrequency(Frequency.Tower, aircraft.FlightPlan.planDestRunway);
            if (tower != null) logicController.TryTuneFrequency(tower.commValue);
            aircraft.AircraftData.SetIsGearDown(true);
            if (aircraft.AircraftData.InSim) aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft);
        }

        public override void OnTick()
        {
            FlightSpline spline = logicController.FlightSpline;
            Airport destination = aircraft.ReturnDestinationAirport();
            if (rollSpeed < 0f)
            {
                FlightController.Fly(aircraft, spline);
                // Checks in on the tower frequency once, retrying each tick until the request is
                // accepted.
                if (!checkedIn) checkedIn = logicController.TrySubmitRequestAction<GenericWithYouAction>(true);
                // Touchdown comes either at the end of the spline or within 5 ft of field
                // elevation, whichever happens first.
                if (spline.SplineT < 1f && aircraft.AircraftData.Altitude > destination.elevationFeet + 5f) return;
                // Touchdown: on the ground, spoilers out, rolling out along the runway.
                rollSpeed = aircraft.AircraftData.AirSpeedKnots * TransformUtilities.KnotsToMeterPerSecond;
                // Flattens the rollout direction from the heading at touchdown; the rollout then
                // ignores the spline.
                rollDirection = transform.forward;
                rollDirection.y = 0f;
                aircraft.AircraftData.SetIsOnGround(true);
                aircraft.AircraftData.SetAltitude(destination.elevationFeet);
                transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
                aircraft.AircraftData.SetIsSpoilerSet(true);
                if (aircraft.AircraftData.InSim) aircraft.AircraftData.TrafficInjector.AircraftSpoilersOn(aircraft);
                // Removes the aircraft from both the assigned and approaching lists of its runway.
                destination.airportInstance.RunwayController.TryRemoveAircraftAssigned(Flags.assignedRunway, aircraft);
                destination.airportInstance.RunwayController.TryRemoveAircraftApproaching(Flags.assignedRunway, aircraft);
                EventLogger.Log($"[Traffic] {aircraft.FlightPlan.planCallsign} landed at {destination.icaoId}", true);
                // The rollout begins on the next tick.
                return;
            }

            // Decelerating from 70 m/s at 2.5 m/s² takes 24 s to reach the 10 m/s vacating speed.
            rollSpeed = Mathf.MoveTowards(rollSpeed, 0f, rollDeceleration * Time.deltaTime);
            transform.position += rollDirection.normalized * rollSpeed * TransformUtilities.UnitsPerMeter * Time.deltaTime;
            aircraft.WorldPosition.SetWorldCoordToPosition(transform.position);
            aircraft.AircraftData.SetAirSpeedKnots(rollSpeed / TransformUtilities.KnotsToMeterPerSecond);
            aircraft.AircraftData.SetGroundSpeedKnots(rollSpeed / TransformUtilities.KnotsToMeterPerSecond);
            if (rollSpeed > vacateSpeed) return;
            // A cleared arrival waits on the runway for the tower to hand it to ground.
            AICommunicationSystem.ControllerAI tuned = aircraft.TunedControllerAI;
            if (Flags.hasLandingClearance && destination.hasGroundFrequency && tuned && tuned.CommDetails.frequency == Frequency.Tower) return;

            // Keeps an existing gate assignment and asks the gate controller only when none is
            // set.
            if (Flags.assignedGate == null)
                Flags.assignedGate = destination.airportInstance.GateController.AssignGateByPositionTraffic(aircraft, logicController.CommonData, false, false,
                    aircraft.FlightPlan.TrafficDestinationParkPosition, false, true, aircraft.FlightPlan.TrafficDestinationParkPositionAccurate);
            // Clears the flight spline before switching states, so the taxi state does not inherit
            // it.
            logicController.ClearFlightSpline();
            logicController.PushFlightState(FlightState.Taxi);
        }
    }
}
