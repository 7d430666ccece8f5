using Debugging.Performance;

namespace TrafficAI
{
    /// <summary>
    /// Airborne top state; its substates (climb, cruise, DescendFlightState, LandFlightState...) fly the flight spline.
    /// </summary>
    public class TrafficFlightState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Flight;

        public TrafficFlightState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new CruiseFlightState(this, logicController));
            subStates.Add(new DescendFlightState(this, logicController));
            subStates.Add(new LandFlightState(this, logicController));
        }

        // An aircraft spawned on its arrival joins the spline where it is and starts in the phase its distance calls for.
        public override void OnEnter()
        {
            // A departure leaves its runway's lists once airborne, as a landed aircraft does when it taxis in.
            if (logicController.PreviousFlightState == FlightState.Takeoff)
                CurrentAirport?.airportInstance?.RunwayController.CleanupOnAircraftRemoval(aircraft);
            FlightSpline spline = logicController.FlightSpline;
            if (spline.IsEmpty) return;
            if (spline.SplineT <= 0f) spline.SetSplineTFromPosition(aircraft.AnchorCoord, transform.position, out _);
            aircraft.AircraftData.SetIsOnGround(false);
            if (DescendFlightState.IsWithinFinal(aircraft)) PushSubstate<LandFlightState>();
            else if (DescendFlightState.IsPastTopOfDescent(aircraft)) PushSubstate<DescendFlightState>();
            else PushSubstate<CruiseFlightState>();
        }

        public override void OnTick()
        {
            if (currentSubstate == null) return;
            using (InjectionTelemetry.MarkerSubstateOnTick.Auto())
            {
                currentSubstate.OnTick();
            }
        }

        public override void OnExit()
        {
            currentSubstate?.OnExit();
        }
    }
}
