/*
 * Offers the player a 'request direct' transmission, which is selected by either of two keywords
 * matched exactly on one evaluator. Choosing it yields a DirectToFixRequest for the aircraft.
 * RegenerateAction runs in the constructor, and each call rebuilds the transmission and the
 * keywords from scratch.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request direct".
    /// </summary>
    public class DirectToFixRequestAction : IFRPlayerAction
    {
        public DirectToFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Direct";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request direct.", $"{aircraft.AircraftData.CallsignSpoken}, request direct.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            mainEvaluator.NewKeyword("request direct", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("direct to", KeywordParseRule.Exact);
        }

        public override AtcRequestBase ReturnRequest() => new DirectToFixRequest(aircraft);
    }
}
