namespace TrafficAI
{
    /// <summary>
    /// Climb and cruise along the flight spline until the top of descent.
    /// </summary>
    public class CruiseFlightState : TrafficLogicStateBase
    {
        private readonly IStateMachine parentStateMachine;

        public CruiseFlightState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            FlightController.Fly(aircraft, logicController.FlightSpline);
            if (logicController.FlightSpline.ContainsArrival && DescendFlightState.IsPastTopOfDescent(aircraft))
                parentStateMachine.PushSubstate<DescendFlightState>();
        }
    }
}
