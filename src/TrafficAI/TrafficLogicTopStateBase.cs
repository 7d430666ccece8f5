namespace TrafficAI
{
    /// <summary>
    /// A state the logic controller switches to through PushFlightState.
    /// </summary>
    public abstract class TrafficLogicTopStateBase : TrafficLogicStateBase
    {
        public abstract FlightState FlightState { get; protected set; }

        protected TrafficLogicTopStateBase(TrafficLogicController logicController) : base(logicController)
        {
        }
    }
}
