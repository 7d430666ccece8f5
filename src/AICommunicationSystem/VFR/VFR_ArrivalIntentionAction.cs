namespace AICommunicationSystem.VFR
{
    public class VFR_ArrivalIntentionAction : VFRPlayerAction
    {
        public enum ArrivalIntention
        {
            Parking,
            Circuits,
            Departure
        }

        private ArrivalIntention intention;
        private string readback;

        public VFR_ArrivalIntentionAction(Aircraft aircraft, CommonData commonData, ArrivalIntention intention, string actionName, int priority, string readback) : base(aircraft, commonData)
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
            string intent = intention == ArrivalIntention.Parking ? "to parking" : intention == ArrivalIntention.Circuits ? readback : "for VFR departure";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request taxi {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(intention == ArrivalIntention.Parking ? "parking" : intention == ArrivalIntention.Circuits ? "circuits" : "departure", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = false;
            aircraft.AircraftStateFlags.SetLookingForVFRCircuits(intention == ArrivalIntention.Circuits);
            aircraft.AircraftStateFlags.SetLookingForVFRDeparture(intention == ArrivalIntention.Departure);
            return new VFR_ArrivalTaxiRequest(aircraft, true);
        }
    }
}
