namespace TrafficAI
{
    /// <summary>
    /// Idle top state of an aircraft at its gate; departure is started from outside (IFRClearance).
    /// </summary>
    public class TrafficParkedState : TrafficLogicTopStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Parked;

        public TrafficParkedState(TrafficLogicController logicController) : base(logicController)
        {
        }
    }
}
