/*
 * A player action that sends "<callsign>, descending deadside." and matches either spelling,
 * deadside or dead side. Choosing it returns a VFR_ReportDeadsideRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportDeadsideAction : VFRPlayerAction
    {
        public VFR_ReportDeadsideAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Deadside";
            // The constructor builds the transmission and keyword evaluator at once, so the action
            // is complete as soon as it exists.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, descending deadside.", $"{aircraft.AircraftData.CallsignSpoken}, descending deadside.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("deadside", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("dead side", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportDeadsideRequest(aircraft);
        }
    }
}
