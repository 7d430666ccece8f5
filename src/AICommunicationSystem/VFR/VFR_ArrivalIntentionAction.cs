/*
 * A menu choice of what an arriving aircraft does after landing, which becomes a taxi request once
 * it is picked.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ArrivalIntentionAction : VFR_IntentionActionBase
    {
        public enum ArrivalIntention
        {
            Parking,
            Circuits,
            Departure
        }

        private ArrivalIntention intention;

        /// <summary>
        /// The base receives "request taxi" plus an intent phrase and keyword chosen by intention:
        /// parking gives "to parking" and "parking", departure gives "for VFR departure" and
        /// "departure", and circuits uses the caller's readback with the keyword "circuits".
        /// </summary>
        public VFR_ArrivalIntentionAction(Aircraft aircraft, CommonData commonData, ArrivalIntention intention, string actionName, int priority, string readback)
            : base(aircraft, commonData, actionName, priority, "request taxi",
                intention == ArrivalIntention.Parking ? "to parking" : intention == ArrivalIntention.Circuits ? readback : "for VFR departure",
                intention == ArrivalIntention.Parking ? "parking" : intention == ArrivalIntention.Circuits ? "circuits" : "departure")
        {
            this.intention = intention;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Closes the intention menu and sets both looking-for flags from the choice, so
            // parking clears both; the spoken reply in VFR_ArrivalRequestTaxiScriptBase ends the
            // same way.
            aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = false;
            aircraft.AircraftStateFlags.SetLookingForVFRCircuits(intention == ArrivalIntention.Circuits);
            aircraft.AircraftStateFlags.SetLookingForVFRDeparture(intention == ArrivalIntention.Departure);
            return new VFR_ArrivalTaxiRequest(aircraft, true);
        }
    }
}
