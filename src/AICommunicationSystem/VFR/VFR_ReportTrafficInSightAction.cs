/*
 * A player action reporting traffic in sight: it sends "<callsign>, traffic in sight." and returns
 * a VFR_ReportTrafficInSightRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportTrafficInSightAction : VFRPlayerAction
    {
        public VFR_ReportTrafficInSightAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Traffic in Sight";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, traffic in sight.", $"{aircraft.AircraftData.CallsignSpoken}, traffic in sight.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            // Three phrasings lead to the same action: traffic in sight, the shorter in sight, or
            // visual.
            mainEvaluator.keywords.Add(new ParseKeyword("traffic in sight", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("in sight", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("visual", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportTrafficInSightRequest(aircraft);
        }
    }
}
