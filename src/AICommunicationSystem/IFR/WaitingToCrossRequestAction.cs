/*
 * The pilot-side "holding short, ready to cross" call. The transmission is spoken with the
 * aircraft's callsign and recognised by two exact keywords. Choosing it produces a
 * WaitingToCrossRequest for the controller to handle.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "holding short, ready to cross".
    /// </summary>
    public class WaitingToCrossRequestAction : IFRPlayerAction
    {
        public WaitingToCrossRequestAction(Aircraft aircraft, ControllerAI atcAI, CommonData commonData) : base(aircraft, commonData)
        {
            // This is the name shown for the action.
            actionName = "Report Holding Short";
            // Called from the constructor so that the transmission and parse entry exist as soon
            // as the action does.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Each regeneration replaces the transmission and parse entry instead of adding to
            // them.
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, holding short, ready to cross.", $"{aircraft.AircraftData.CallsignSpoken}, holding short, ready to cross.");

            parseEntry = new ParseEntry();
            // One required evaluator holds both keywords, and each is checked with Exact.
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            mainEvaluator.NewKeyword("ready to cross", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("holding short", KeywordParseRule.Exact);
        }

        /// <summary>
        /// Every call builds a new request for the same aircraft.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new WaitingToCrossRequest(aircraft);
    }
}
