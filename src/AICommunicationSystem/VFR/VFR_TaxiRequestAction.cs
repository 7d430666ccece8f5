/*
 * A player taxi request that may state an intention. It is matched by request taxi, ready to taxi
 * or taxi alone, and returns a VFR_TaxiRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TaxiRequestAction : VFRPlayerAction
    {
        private bool hasIntent;

        public VFR_TaxiRequestAction(Aircraft aircraft, CommonData commonData, bool hasIntent) : base(aircraft, commonData)
        {
            this.hasIntent = hasIntent;
            actionName = "Request Taxi";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // With a declared intention the call names it; otherwise ground asks for it.
            string intent = !hasIntent ? "" : aircraft.AircraftStateFlags.lookingForVFRDeparture ? " for VFR departure" : " for circuits";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request taxi{intent}.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi{intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready to taxi", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TaxiRequest(aircraft);
        }
    }
}
