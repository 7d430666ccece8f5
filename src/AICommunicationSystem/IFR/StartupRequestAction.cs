/*
 * Defines the player's "request startup" call: its text and speech, the keywords that recognise
 * it, and the IFR startup request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request startup".
    /// </summary>
    public class StartupRequestAction : IFRPlayerAction
    {
        public StartupRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Startup";
            // Called here so the action has its phrase and keywords from construction.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request startup.", $"{aircraft.AircraftData.CallsignSpoken}, request startup.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // Both spellings match, so the call is recognised whether the transcript joins "start
            // up" or not.
            mainEvaluator.NewKeyword("startup", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("start up", KeywordParseRule.Exact);
        }

        /// <summary>
        /// A new IFR startup request is built for this aircraft on each call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new IFRStartupRequest(aircraft);
    }
}
