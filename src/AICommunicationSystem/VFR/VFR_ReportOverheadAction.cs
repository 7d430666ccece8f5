/*
 * A player action that sends "<callsign>, overhead.", is matched by the keyword overhead and
 * returns a VFR_ReportOverheadRequest. The constructor builds its transmission at once through
 * RegenerateAction.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportOverheadAction : VFRPlayerAction
    {
        public VFR_ReportOverheadAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Overhead";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, overhead.", $"{aircraft.AircraftData.CallsignSpoken}, overhead.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("overhead", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportOverheadRequest(aircraft);
        }
    }
}
