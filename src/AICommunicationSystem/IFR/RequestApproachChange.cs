/*
 * Defines the player's request for a different approach: its text and speech, the keywords that
 * recognise it, and the approach change request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request a different approach".
    /// </summary>
    public class RequestApproachChange : IFRPlayerAction
    {
        public RequestApproachChange(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Different Approach";
            // Called here so the transmission and keywords exist as soon as the action is created.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request a different approach.", $"{aircraft.AircraftData.CallsignSpoken}, request a different approach.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // Either phrase matches, so "different approach" and "approach change" lead to the
            // same request.
            mainEvaluator.NewKeyword("different approach", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("approach change", KeywordParseRule.Exact);
        }

        /// <summary>
        /// A new approach change request is built for this aircraft on each call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new ApproachChangeRequest(aircraft);
    }
}
