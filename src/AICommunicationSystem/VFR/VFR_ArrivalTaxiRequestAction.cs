/*
 * A menu action for an arrival asking for taxi without stating an intention, recognised by
 * "request taxi" or "taxi".
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ArrivalTaxiRequestAction : VFRPlayerAction
    {
        public VFR_ArrivalTaxiRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Taxi to Parking";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request taxi.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Raises the taxi request without the second argument that the intention paths pass as
            // true, and it sets no looking-for flags.
            return new VFR_ArrivalTaxiRequest(aircraft);
        }
    }
}
