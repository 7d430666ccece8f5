namespace TrafficAI
{
    /// <summary>
    /// Top state in which a parked departure obtains its IFR clearance before pushback.
    /// </summary>
    public class TrafficIFRClearanceState : TrafficLogicTopStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.IFRClearance;

        public TrafficIFRClearanceState(TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnEnter()
        {
            Flags.SetHasIFRClearance(true);
            logicController.TrySetTransponder();
        }

        // Once on the ground frequency the departure asks for pushback, or taxis straight out when it has none.
        public override void OnTick()
        {
            if (!logicController.DebugIgnoreComms && !logicController.TryTuneGround()) return;
            logicController.PushFlightState(Flags.skipPushback ? FlightState.Taxi : FlightState.Pushback);
        }
    }
}
