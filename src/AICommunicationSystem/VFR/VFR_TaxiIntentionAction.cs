namespace AICommunicationSystem.VFR
{
    public class VFR_TaxiIntentionAction : VFRPlayerAction
    {
        public enum TaxiIntention
        {
            Circuits,
            Departure
        }

        private TaxiIntention intention;
        private string readback;

        public VFR_TaxiIntentionAction(Aircraft aircraft, CommonData commonData, TaxiIntention intention, string actionName, int priority, string readback) : base(aircraft, commonData)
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
            string intent = intention == TaxiIntention.Circuits ? readback : "for VFR departure";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request taxi {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(intention == TaxiIntention.Circuits ? readback.Replace("for ", "") : "departure", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showTaxiIntentionSubMenu = false;
            if (intention == TaxiIntention.Circuits)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            else
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
            return new VFR_TaxiRequest(aircraft);
        }
    }
}
