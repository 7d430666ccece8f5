/*
 * US change-intention submenu entry. It is labelled with "request" followed by the words for its
 * intention, taken from US_VFR_ReportDownwindIntentionAction.IntentionWords.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeCircuitIntentionAction : VFR_IntentionActionBase
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public US_VFR_ChangeCircuitIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority)
            : base(aircraft, commonData, actionName, priority, "request", US_VFR_ReportDownwindIntentionAction.IntentionWords(intention))
        {
            this.intention = intention;
        }

        /// <summary>
        /// Choosing the entry closes the change-intention submenu, stores the intention as both
        /// current and last, and returns a VFR_ChangeCircuitIntentionRequest.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = false;
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            // Only TheOption also calls SetLookingForVFRCircuits(true); other intentions leave
            // that state unchanged.
            if (intention == AircraftStateFlags.VFRLandingIntention.TheOption)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            return new VFR_ChangeCircuitIntentionRequest(aircraft);
        }
    }
}
