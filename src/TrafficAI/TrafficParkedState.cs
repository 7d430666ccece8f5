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

        // An arrival that has taxied in is at its destination: it shuts down and turns around for its next leg.
        public override void OnEnter()
        {
            logicController.VelocityController.NullifySpeed();
            if (logicController.PreviousFlightState != FlightState.Taxi || !Flags.hasDescentInstruction) return;
            aircraft.AircraftData.SetTrafficAtDestination(true);
            if (aircraft.AircraftData.InSim) aircraft.AircraftData.TrafficInjector.SetEngines(aircraft, 0f, 0f, 0f);
            if (Flags.assignedGate != null) aircraft.AircraftData.SetGateOccupied(Flags.assignedGate);
            aircraft.AircraftData.TrafficManager?.onTrafficTurnaround.Invoke(aircraft);
        }
    }
}
