namespace AICommunicationSystem.VFR
{
    public class US_VFR_RequestJoinIntentionAction : VFRPlayerAction
    {
        public enum JoinIntention
        {
            Landing,
            PatternWork
        }

        private JoinIntention intention;

        public US_VFR_RequestJoinIntentionAction(Aircraft aircraft, CommonData commonData, JoinIntention intention, string actionName, int priority) : base(aircraft, commonData)
        {
            this.intention = intention;
            this.actionName = actionName;
            this.priority = priority;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            string intent = intention == JoinIntention.PatternWork ? "pattern work" : "landing";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, inbound for {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, inbound for {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(intent, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = false;
            aircraft.AircraftStateFlags.SetLookingForVFRCircuits(intention == JoinIntention.PatternWork);
            return new VFR_RequestJoinRequest(aircraft);
        }
    }
}
