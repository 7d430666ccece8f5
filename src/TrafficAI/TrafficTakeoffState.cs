/*
 * Runs the takeoff of a departing aircraft. On entry it makes sure a taxi path to the departure
 * runway exists, builds the spline onto the runway (the backtrack version when the aircraft is
 * flagged for it), puts the aircraft into line-up state and starts the position-and-hold substate.
 * Substates then move through throttle-up and takeoff roll using this object as their parent, and
 * OnTick switches to the Flight state once the roll is high and fast enough.
 */
namespace TrafficAI
{
    /// <summary>
    /// State for taking off on the runway - throttle MEC or TO/GA power, take roll, then take off and up.
    /// </summary>
    public class TrafficTakeoffState : StateMachineStateBase
    {
        /// <summary>
        /// The flight state of the aircraft.
        /// </summary>
        public override FlightState FlightState { get; protected set; } = FlightState.Takeoff;
        
        private TrafficSplineController splineController => logicController.SplineController;

        /// <summary>
        /// Initializes a new instance of the <see cref="TrafficTakeoffState"/> class.
        /// </summary>
        /// <param name="logicController">The flight logic.</param>
        public TrafficTakeoffState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new TaxiToPositionAndHoldState(this, logicController));
            subStates.Add(new ThrottleUpHoldState(this, logicController));
            subStates.Add(new TakeoffRollState(logicController));
        }

        public override void OnEnter()
        {
            if (!splineController.TaxiToRunway)
            {
                // When path generation fails, the aircraft is removed and no substate is pushed,
                // so OnTick returns without doing anything.
                if (!logicController.GenerateTaxiPathToRunway(aircraft.FlightPlan.planDepartRunway, true, aircraft.AircraftStateFlags.assignedExtendedThreshold))
                {
                    aircraft.Remove(true);
                    EventLogger.Log($"Aircraft {name} was unable to generate a taxi path to the runway. Removing aircraft.");
                    return;
                }
            }
            
            // Generate the spline
            if (aircraft.AircraftStateFlags.isBacktrackDeparture)
            {
                // A null result means no backtrack spline could be built.
                if (splineController.GenerateTaxiOntoRunwayBacktrackSpline() == null)
                {
                    aircraft.Remove(true);
                    EventLogger.Log($"[Backtrack] {name} failed to generate backtrack spline. Removing aircraft.");
                    return;
                }
            }
            else
            {
                // The normal spline's result is not checked, unlike the backtrack one.
                splineController.GenerateTaxiOntoRunwaySpline();
            }
            
            aircraft.AircraftData.TrafficInjector.AircraftToLineUpState(aircraft);
            
            // Enter the taxi state
            PushSubstate<TaxiToPositionAndHoldState>();
            
            // Set the transponder to TA/RA or TA Only mode
            logicController.TrySetTransponder();
        }

        /// <summary>
        /// Only the active substate's OnExit runs; the others were already left when their
        /// successor was pushed.
        /// </summary>
        public override void OnExit()
        {
            if (currentSubstate == null)
            {
                return;
            }
            currentSubstate.OnExit();
        }

        public override void OnTick()
        {
            if (currentSubstate == null)
            {
                return;
            }
            using (Debugging.Performance.InjectionTelemetry.MarkerSubstateOnTick.Auto())
            {
                currentSubstate.OnTick();
            }
            
            // The altitude is truncated before the comparison. For example, 1234.9 becomes 1234;
            // with an origin altitude of 700, the difference is 534, which is above 500. For the
            // speed test, a takeoff speed of 140 needs more than 145 knots.
            var aboveThreshold = (int)aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude > 500;
            var aboveStallSpeed = aircraft.AircraftData.AirSpeedKnots > aircraft.AircraftPerformanceData.takeoff.speed + 5;
            // The hand-off is checked only during the roll, so a climb or speed reading in an
            // earlier substate cannot trigger Flight.
            if (currentSubstate is TakeoffRollState && aboveThreshold && aboveStallSpeed)
            {
                logicController.PushFlightState(FlightState.Flight);
            }
        }
    }
}
