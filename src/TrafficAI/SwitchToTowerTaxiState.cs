namespace TrafficAI
{
    /// <summary>
    /// State for adopting the TWR frequency from GND and awaiting takeoff clearance - for aircraft that have GND frequency available but no TWR frequency.
    /// </summary>
    public class SwitchToTowerTaxiState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        /// <summary>
        /// Initializes a new instance of the <see cref="SwitchToTowerTaxiState"/> class.
        /// </summary>
        public SwitchToTowerTaxiState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            // Flaps are set every tick, both on the sim object when one exists and in the aircraft
            // data.
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft);
            }
            aircraft.AircraftData.SetIsFlapsSet(true);
            
            // Skip this if handed off by GND from prior state
            if (CurrentAirport.hasTowerFrequency && !Flags.handedOffTower) return;
            
            // Until the tower is tuned, this keeps retrying each tick.
            if (logicController.TryTuneTower())
            {
                parentStateMachine.PushSubstate<WaitingForTakeoffClearanceState>();
                return;
            }
        }
    }
}
