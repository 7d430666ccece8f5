using AICommunicationSystem.IFR;

namespace TrafficAI
{
    /// <summary>
    /// State for Requesting Taxi Instructions from ATC.
    /// </summary>
    public class RequestTaxiInstructionsState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestTaxiInstructionsState"/> class.
        /// </summary>
        /// <param name="parentStateMachine">The parent state machine that is the context.</param>
        /// <param name="logicController">The flight logic.</param>
        public RequestTaxiInstructionsState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            // Create flight markers
            logicController.VelocityController.StoreLastPosition(transform.position);
            
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }
            
            // Instructions already in hand take priority over the submitted-request checks below.
            if (Flags.hasTaxiInstructions)
            {
                parentStateMachine.PushSubstate<TaxiState>();
                // prevent gliding
                if (aircraft.AircraftData.InSim)
                {
                    // Pins the sim object to altitude zero while taxiing starts.
                    aircraft.AircraftData.TrafficInjector.AircraftForceAlt(aircraft.AircraftData.SimObjectId, 0);
                }
                return;
            }

            if (Flags.taxiToRunwayRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForTaxiInstructionsState>();
                return;
            }

            // No request can be made without an airport; the state retries each tick.
            if (CurrentAirport == null) return;

            // store flight plan & submit taxi request
            if (!logicController.TrySubmitRequestAction<TaxiToRunwayRequestAction>()) return;
            Flags.taxiToRunwayRequestSubmitted = true;
        }
    }
}
