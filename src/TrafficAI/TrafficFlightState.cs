using System;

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
        }

        public override void OnEnter()
        {
            throw new NotImplementedException("issue 11");
        }

        public override void OnTick()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
