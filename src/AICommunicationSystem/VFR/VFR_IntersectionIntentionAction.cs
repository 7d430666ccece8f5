namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionIntentionAction : VFRPlayerAction
    {
        public enum IntersectionIntention
        {
            Circuits,
            Departure
        }

        private IntersectionIntention intention;
        private string readback;

        public VFR_IntersectionIntentionAction(Aircraft aircraft, CommonData commonData, IntersectionIntention intention, string actionName, int priority, string readback) : base(aircraft, commonData)
        {
            this.intention = intention;
            this.actionName = actionName;
            this.priority = priority;
            this.readback = readback;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            string intent = intention == IntersectionIntention.Circuits ? readback : "for VFR departure";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request intersection departure {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, request intersection departure {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(intention == IntersectionIntention.Circuits ? readback.Replace("for ", "") : "departure", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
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
