/*
 * Defines the player's "established" report: its text and speech, the single keyword that
 * recognises it, and the report request it files. The caller decides whether the action is shown.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "established".
    /// </summary>
    public class ReportEstablishedAction : IFRPlayerAction
    {
        public ReportEstablishedAction(Aircraft aircraft, CommonData commonData, bool showAction) : base(aircraft, commonData)
        {
            actionName = "Report Established";
            // Stored before RegenerateAction runs; it is not used in building the phrase or the
            // keywords.
            this.showAction = showAction;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, established.", $"{aircraft.AircraftData.CallsignSpoken}, established.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // One exact keyword, so only a transcript containing "established" matches.
            mainEvaluator.NewKeyword("established", KeywordParseRule.Exact);
        }

        /// <summary>
        /// Creates a new request for this action's aircraft on each call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new ReportEstablishedRequest(aircraft);
    }
}
