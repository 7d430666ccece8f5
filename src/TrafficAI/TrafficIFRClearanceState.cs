using System;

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

        public override void OnTick()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
