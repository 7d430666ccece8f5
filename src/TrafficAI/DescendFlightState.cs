namespace TrafficAI
{
    /// <summary>
    /// Descent toward the destination on the approach frequency, until the final approach.
    /// </summary>
    public class DescendFlightState : TrafficLogicStateBase
    {
        private const float descentMilesPerThousandFeet = 3f;

        private readonly IStateMachine parentStateMachine;

        public DescendFlightState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            Flags.hasDescentInstruction = true;
            Airport destination = aircraft.ReturnDestinationAirport();
            CommDetails approach = destination?.ReturnCommDetailsByFrequency(Frequency.Approach, aircraft.FlightPlan.planDestRunway);
            if (approach != null) logicController.TryTuneFrequency(approach.commValue);
        }

        public override void OnTick()
        {
            FlightController.Fly(aircraft, logicController.FlightSpline);
            if (IsWithinFinal(aircraft)) parentStateMachine.PushSubstate<LandFlightState>();
        }

        public static bool IsPastTopOfDescent(Aircraft aircraft)
        {
            Airport destination = aircraft.ReturnDestinationAirport();
            if (destination == null) return false;
            float miles = AltitudeUtilities.ReturnMilesForDescent(aircraft.AircraftData.Altitude - destination.elevationFeet, descentMilesPerThousandFeet);
            return aircraft.DistanceToDestinationNm() <= miles + aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance;
        }

        public static bool IsWithinFinal(Aircraft aircraft)
        {
            return aircraft.DistanceToDestinationNm() <= aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance + 2f;
        }
    }
}
