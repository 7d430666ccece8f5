/*
 * Defines the player's "ready for departure" call: its text and speech, the exact keyword that
 * recognises it, and the tower departure request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "ready for departure".
    /// </summary>
    public class TowerDepartureRequestAction : IFRPlayerAction
    {
        public TowerDepartureRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Ready for Departure";
            // Called here so the transmission and parse entry exist as soon as the action does.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, ready for departure.", $"{aircraft.AircraftData.CallsignSpoken}, ready for departure.");

            parseEntry = new ParseEntry();
            // One keyword: the full phrase "ready for departure" has to be heard.
            parseEntry.NewEvaluator().NewKeyword("ready for departure", KeywordParseRule.Exact);
        }

        /// <summary>
        /// A new tower departure request is built for this aircraft on each call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new TowerDepartureRequest(aircraft);
    }
}
