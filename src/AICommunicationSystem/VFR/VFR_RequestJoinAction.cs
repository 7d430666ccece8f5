/*
 * A player action for asking to join the circuit. It sends "<callsign>, request join." and returns
 * a VFR_RequestJoinRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_RequestJoinAction : VFRPlayerAction
    {
        public VFR_RequestJoinAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Join";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request join.", $"{aircraft.AircraftData.CallsignSpoken}, request join.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            // Saying request join, join alone or inbound all select this action.
            mainEvaluator.keywords.Add(new ParseKeyword("request join", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("join", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_RequestJoinRequest(aircraft);
        }
    }
}
