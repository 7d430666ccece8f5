/*
 * Defines the player's request for a different departure runway: its text and speech, the keywords
 * that recognise it, and the departure runway request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request a different departure runway".
    /// </summary>
    public class RequestDepartureRunwayChangeAction : IFRPlayerAction
    {
        /// <summary>
        /// The controller parameter is accepted but not stored or used in building the action.
        /// </summary>
        public RequestDepartureRunwayChangeAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI) : base(aircraft, commonData)
        {
            actionName = "Request Different Departure Runway";
            // Called here so transmission and parseEntry are set when the action is built.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request a different departure runway.", $"{aircraft.AircraftData.CallsignSpoken}, request a different departure runway.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            // Matches the same two phrases as the arrival runway request, although the
            // transmission says "departure runway".
            mainEvaluator.NewKeyword("different runway", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("runway change", KeywordParseRule.Exact);
        }

        /// <summary>
        /// A new departure runway request is created for this aircraft on each call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new DifferentDepartureRunwayRequest(aircraft);
    }
}
