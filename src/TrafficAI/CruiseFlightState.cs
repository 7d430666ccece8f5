using AICommunicationSystem;
using AICommunicationSystem.IFR;

namespace TrafficAI
{
    /// <summary>
    /// Climb and cruise along the flight spline until the top of descent.
    /// </summary>
    public class CruiseFlightState : TrafficLogicStateBase
    {
        private readonly IStateMachine parentStateMachine;
        private ControllerAI checkedInWith;

        public CruiseFlightState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            FlightController.Fly(aircraft, logicController.FlightSpline);
            // A departure calls departure once airborne, then checks in with each controller it is handed to.
            if (Flags.hasTakeoffClearance)
            {
                if (!Flags.handedOffTracon) Flags.handedOffTracon = logicController.TryTuneDeparture();
                if (Flags.handedOffTracon && aircraft.TunedControllerAI != checkedInWith && logicController.TrySubmitRequestAction<GenericWithYouAction>(true))
                    checkedInWith = aircraft.TunedControllerAI;
            }
            if (logicController.FlightSpline.ContainsArrival && DescendFlightState.IsPastTopOfDescent(aircraft))
                parentStateMachine.PushSubstate<DescendFlightState>();
        }
    }
}
