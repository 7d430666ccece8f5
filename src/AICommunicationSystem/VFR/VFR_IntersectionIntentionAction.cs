/*
 * A menu choice that answers the intersection departure question with circuits or a departure.
 * Choosing it hides the intention submenu, sets the matching VFR looking-for flag and returns a
 * VFR_IntersectionDepartureRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionIntentionAction : VFR_IntentionActionBase
    {
        public enum IntersectionIntention
        {
            Circuits,
            Departure
        }

        private IntersectionIntention intention;

        /// <summary>
        /// For circuits both texts come from readback, the second with every "for " removed, so
        /// "for circuits" gives "circuits"; a departure always uses the fixed pair.
        /// </summary>
        public VFR_IntersectionIntentionAction(Aircraft aircraft, CommonData commonData, IntersectionIntention intention, string actionName, int priority, string readback)
            : base(aircraft, commonData, actionName, priority, "request intersection departure",
                intention == IntersectionIntention.Circuits ? readback : "for VFR departure",
                intention == IntersectionIntention.Circuits ? readback.Replace("for ", "") : "departure")
        {
            this.intention = intention;
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = false;
            if (intention == IntersectionIntention.Circuits)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            else
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
            return new VFR_IntersectionDepartureRequest(aircraft);
        }
    }
}
