/*
 * One entry in the Australian downwind intention submenu. It is labelled with "downwind," followed
 * by the words for its intention, which come from
 * US_VFR_ReportDownwindIntentionAction.IntentionWords so every region shares them.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportDownwindIntentionAction : VFR_IntentionActionBase
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public AU_VFR_ReportDownwindIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority)
            : base(aircraft, commonData, actionName, priority, "downwind,", US_VFR_ReportDownwindIntentionAction.IntentionWords(intention))
        {
            this.intention = intention;
        }

        /// <summary>
        /// Choosing the entry closes the submenu and stores the intention as both current and last.
        /// It then returns a new AU_VFR_ReportBaseRequest for the same aircraft.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            return new AU_VFR_ReportBaseRequest(aircraft);
        }
    }
}
