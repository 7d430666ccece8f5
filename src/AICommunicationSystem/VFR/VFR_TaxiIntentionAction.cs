/*
 * The taxi counterpart of the intersection intention choice. It answers the submenu
 * VFR_RequestTaxiScriptBase opens: it hides that submenu again, sets the circuits or departure
 * flag and returns a VFR_TaxiRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TaxiIntentionAction : VFR_IntentionActionBase
    {
        public enum TaxiIntention
        {
            Circuits,
            Departure
        }

        private TaxiIntention intention;

        /// <summary>
        /// Circuits take both texts from readback, the second without "for "; a departure uses the
        /// fixed "for VFR departure" and "departure".
        /// </summary>
        public VFR_TaxiIntentionAction(Aircraft aircraft, CommonData commonData, TaxiIntention intention, string actionName, int priority, string readback)
            : base(aircraft, commonData, actionName, priority, "request taxi",
                intention == TaxiIntention.Circuits ? readback : "for VFR departure",
                intention == TaxiIntention.Circuits ? readback.Replace("for ", "") : "departure")
        {
            this.intention = intention;
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showTaxiIntentionSubMenu = false;
            if (intention == TaxiIntention.Circuits)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            else
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
            return new VFR_TaxiRequest(aircraft);
        }
    }
}
