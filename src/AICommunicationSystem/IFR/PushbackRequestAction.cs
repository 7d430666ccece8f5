/*
 * Defines the player's "request pushback" radio call: the text and speech it sends, the keywords
 * that recognise it in transcribed speech, and the pushback request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request pushback".
    /// </summary>
    public class PushbackRequestAction : IFRPlayerAction
    {
        public PushbackRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Pushback";
            // Called here so transmission and parseEntry are set as soon as the action exists.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request pushback.", $"{aircraft.AircraftData.CallsignSpoken}, request pushback.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // Both spellings are accepted, so the call is matched whether the transcript joins or
            // splits the word.
            mainEvaluator.NewKeyword("pushback", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("push back", KeywordParseRule.Exact);
        }

        /// <summary>
        /// Creates a new request object on each call, tied to this action's aircraft.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new PushbackRequest(aircraft);
    }
}
