/*
 * One submenu entry per landing intention for the downwind report. The base class gets the prefix
 * "downwind," and the intention's words. Choosing the entry hides the submenu, stores the
 * intention as both current and last, and returns a downwind report request.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindIntentionAction : VFR_IntentionActionBase
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public US_VFR_ReportDownwindIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority)
            : base(aircraft, commonData, actionName, priority, "downwind,", IntentionWords(intention))
        {
            this.intention = intention;
        }

        public override AtcRequestBase ReturnRequest()
        {
            // The submenu is hidden first, so it is closed once the request is made.
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            // Setting the last intention as well as the current one keeps both fields in step for
            // later reports.
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            return new VFR_ReportDownwindRequest(aircraft);
        }

        /// <summary>
        /// The spoken words for a landing intention; empty for None.
        /// </summary>
        public static string IntentionWords(AircraftStateFlags.VFRLandingIntention intention)
        {
            // Any value without a case, None included, gives the empty string.
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:      return "touch and go";
                case AircraftStateFlags.VFRLandingIntention.LowApproach:     return "low approach";
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding: return "full stop";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:       return "stop and go";
                case AircraftStateFlags.VFRLandingIntention.TheOption:       return "the option";
                default:                    return "";
            }
        }
    }
}
