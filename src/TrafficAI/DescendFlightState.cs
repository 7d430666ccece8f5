/*
 * Flies a traffic aircraft along its flight spline every tick while descending. On entry it tunes
 * the destination's approach frequency for the planned runway. It makes the descent calls in
 * sequence, advancing the counter only when a request is accepted, and pushes the landing substate
 * once inside final range. The static checks compare the aircraft's distance to the destination
 * with descent and final distances, so other states can use them without an instance.
 */
using AICommunicationSystem.IFR;

namespace TrafficAI
{
    /// <summary>
    /// Descent toward the destination on the approach frequency, with its calls, until the final approach.
    /// </summary>
    public class DescendFlightState : TrafficLogicStateBase
    {
        /// <summary>
        /// Descent gradient passed to ReturnMilesForDescent with the height above field elevation.
        /// </summary>
        private const float descentMilesPerThousandFeet = 3f;

        private readonly IStateMachine parentStateMachine;

        public DescendFlightState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        private int callsMade;
        private bool fieldInSight;

        /// <summary>
        /// Resets the call counter and the field-in-sight flag so that re-entering the state
        /// repeats the calls. Without a destination or an approach frequency, the aircraft stays on
        /// its current frequency.
        /// </summary>
        public override void OnEnter()
        {
            callsMade = 0;
            fieldInSight = false;
            Airport destination = aircraft.ReturnDestinationAirport();
            CommDetails approach = destination?.ReturnCommDetailsByFrequency(Frequency.Approach, aircraft.FlightPlan.planDestRunway);
            if (approach != null) logicController.TryTuneFrequency(approach.commValue);
        }

        public override void OnTick()
        {
            // Reaching final range pushes the landing substate and skips the calls on that tick.
            // In the else-if chain, a refused request falls through to the next branch, so at most
            // one call succeeds per tick and a refused call is tried again on the next tick.
            FlightController.Fly(aircraft, logicController.FlightSpline);
            if (IsWithinFinal(aircraft)) parentStateMachine.PushSubstate<LandFlightState>();
            // Ready for descent, then with the descent in hand the check-in (approach clearance), then established or field in sight when asked for.
            else if (callsMade == 0 && logicController.TrySubmitRequestAction<ReadyDescentAction>()) callsMade = 1;
            else if (callsMade == 1 && Flags.hasDescentInstruction && logicController.TrySubmitRequestAction<GenericWithYouAction>(true)) callsMade = 2;
            else if (callsMade == 2 && logicController.TrySubmitRequestAction<ReportEstablishedAction>(true)) callsMade = 3;
            else if (callsMade >= 2 && !fieldInSight) fieldInSight = logicController.TrySubmitRequestAction<ReportFieldInSightAction>(true);
        }

        public static bool IsPastTopOfDescent(Aircraft aircraft)
        {
            Airport destination = aircraft.ReturnDestinationAirport();
            // No destination means never past top of descent.
            if (destination == null) return false;
            float miles = AltitudeUtilities.ReturnMilesForDescent(aircraft.AircraftData.Altitude - destination.elevationFeet, descentMilesPerThousandFeet);
            return aircraft.DistanceToDestinationNm() <= miles + aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance;
        }

        public static bool IsWithinFinal(Aircraft aircraft)
        {
            // Final range is the aircraft's final-leg distance plus 2 nm: with a final leg of 8
            // nm, this is true within 10 nm of the destination.
            return aircraft.DistanceToDestinationNm() <= aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance + 2f;
        }
    }
}
