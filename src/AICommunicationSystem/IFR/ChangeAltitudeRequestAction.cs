/*
 * Offers the player a request for a different altitude. It sets the menu name and builds the
 * transmission in text and spoken callsign forms. It registers the keywords that select the
 * action, and it yields an AltitudeChangeRequest for the aircraft.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request a different altitude".
    /// </summary>
    public class ChangeAltitudeRequestAction : IFRPlayerAction
    {
        public ChangeAltitudeRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Altitude Change";
            // Runs in the constructor so that transmission and parseEntry exist before the action
            // is first used.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request a different altitude.", $"{aircraft.AircraftData.CallsignSpoken}, request a different altitude.");

            // A fresh ParseEntry replaces the old one, so calling RegenerateAction again does not
            // add duplicate keywords to those registered earlier.
            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            mainEvaluator.NewKeyword("request climb", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("request descent", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("different altitude", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("request flight level", KeywordParseRule.Exact);
        }

        public override AtcRequestBase ReturnRequest() => new AltitudeChangeRequest(aircraft);
    }
}
