/*
 * A player action reporting ready for departure, recognised by several phrasings, that raises a
 * VFR_DepartureRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureRequestAction : VFRPlayerAction
    {
        public VFR_DepartureRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Ready for Departure";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, ready for departure.", $"{aircraft.AircraftData.CallsignSpoken}, ready for departure.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("ready for departure", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready for takeoff", KeywordParseRule.Exact, "", ""));
            // The bare "ready" is also listed, to catch replies that mention neither departure nor
            // takeoff.
            mainEvaluator.keywords.Add(new ParseKeyword("ready", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_DepartureRequest(aircraft);
        }
    }
}
