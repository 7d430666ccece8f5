/*
 * A player action announcing a go-around that raises a VFR_GoAroundRequest, recognised by "going
 * around" or "go around".
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_GoAroundRequestAction : VFRPlayerAction
    {
        public VFR_GoAroundRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Going Around";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, going around.", $"{aircraft.AircraftData.CallsignSpoken}, going around.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("going around", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("go around", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_GoAroundRequest(aircraft);
        }
    }
}
