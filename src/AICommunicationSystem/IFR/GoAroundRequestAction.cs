/*
 * Offers the player a 'going around' call, matched by either 'going around' or 'go around'
 * exactly, and turns it into a TowerGoAroundRequest for the aircraft. The constructor sets the
 * name and calls RegenerateAction, which replaces both the transmission and the keywords each time
 * it runs.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "going around".
    /// </summary>
    public class GoAroundRequestAction : IFRPlayerAction
    {
        public GoAroundRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Going Around";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, going around.", $"{aircraft.AircraftData.CallsignSpoken}, going around.");

            parseEntry = new ParseEntry();
            ParseEvaluator mainEvaluator = parseEntry.NewEvaluator();
            mainEvaluator.NewKeyword("going around", KeywordParseRule.Exact);
            mainEvaluator.NewKeyword("go around", KeywordParseRule.Exact);
        }

        public override AtcRequestBase ReturnRequest() => new TowerGoAroundRequest(aircraft);
    }
}
