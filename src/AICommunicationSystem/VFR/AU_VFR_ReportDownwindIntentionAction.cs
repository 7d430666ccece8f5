namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportDownwindIntentionAction : VFRPlayerAction
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public AU_VFR_ReportDownwindIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority) : base(aircraft, commonData)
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
            return new AU_VFR_ReportBaseRequest(aircraft);
        }
    }
}
