/*
 * Defines the player's request for a different arrival runway: its text and speech, the keywords
 * that recognise it, and the runway change request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request a different runway".
    /// </summary>
    public class RequestArrivalRunwayChangeAction : IFRPlayerAction
    {
        public RequestArrivalRunwayChangeAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Different Arrival Runway";
            // Called here so the transmission and parse entry exist before the action is offered.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request a different runway.", $"{aircraft.AircraftData.CallsignSpoken}, request a different runway.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // Either phrasing matches. These are the same keywords the departure runway request
            // uses, so context, not wording, tells the two apart.
            mainEvaluator.NewKeyword("different runway", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("runway change", KeywordParseRule.Exact);
        }

        /// <summary>
        /// A new runway change request is created for this action's aircraft on every call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new RunwayChangeRequest(aircraft);
    }
}
