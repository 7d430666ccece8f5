/*
 * Defines the player's "field in sight" report: its text and speech, the keywords that recognise
 * it, and the airport-in-sight request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "field in sight".
    /// </summary>
    public class ReportFieldInSightAction : IFRPlayerAction
    {
        public ReportFieldInSightAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Field in Sight";
            // Called here so the action has its phrase and keywords from construction.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, field in sight.", $"{aircraft.AircraftData.CallsignSpoken}, field in sight.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // The three keywords live on one evaluator, so any of "field", "airport" or "runway in
            // sight" is taken as the same report, while the transmission always says "field in
            // sight".
            mainEvaluator.NewKeyword("field in sight", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("airport in sight", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("runway in sight", KeywordParseRule.Exact);
        }

        /// <summary>
        /// The request is an airport-in-sight request, whichever of the three phrasings was
        /// matched.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new AirportInSightRequest(aircraft);
    }
}
