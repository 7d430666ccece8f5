/*
 * One entry in the UK circuit intention submenu. It is labelled with "downwind," followed by the
 * words for its intention, taken from US_VFR_ReportDownwindIntentionAction.IntentionWords.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionAction : VFR_IntentionActionBase
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public UK_VFR_ReportIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority)
            : base(aircraft, commonData, actionName, priority, "downwind,", US_VFR_ReportDownwindIntentionAction.IntentionWords(intention))
        {
            this.intention = intention;
        }

        /// <summary>
        /// Choosing the entry closes the submenu and records the intention as both current and
        /// last. It then returns a new UK_VFR_ReportIntentionsRequest for the same aircraft.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            return new UK_VFR_ReportIntentionsRequest(aircraft);
        }
    }
}
