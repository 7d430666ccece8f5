namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindIntentionAction : VFRPlayerAction
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public US_VFR_ReportDownwindIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority) : base(aircraft, commonData)
        {
            this.intention = intention;
            this.actionName = actionName;
            this.priority = priority;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            string intent = US_VFR_ReportDownwindIntentionAction.IntentionWords(intention);
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, downwind, {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, downwind, {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(intent, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            return new VFR_ReportDownwindRequest(aircraft);
        }

        /// <summary>
        /// The spoken words for a landing intention; empty for None.
        /// </summary>
        public static string IntentionWords(AircraftStateFlags.VFRLandingIntention intention)
        {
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
