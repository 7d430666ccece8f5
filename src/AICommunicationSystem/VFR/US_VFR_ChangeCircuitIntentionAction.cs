namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeCircuitIntentionAction : VFRPlayerAction
    {
        private AircraftStateFlags.VFRLandingIntention intention;

        public US_VFR_ChangeCircuitIntentionAction(Aircraft aircraft, CommonData commonData, AircraftStateFlags.VFRLandingIntention intention, string actionName, int priority) : base(aircraft, commonData)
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
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, request {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(intent, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = false;
            aircraft.AircraftStateFlags.vfrLandingIntention = intention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = intention;
            if (intention == AircraftStateFlags.VFRLandingIntention.TheOption)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            return new VFR_ChangeCircuitIntentionRequest(aircraft);
        }
    }
}
