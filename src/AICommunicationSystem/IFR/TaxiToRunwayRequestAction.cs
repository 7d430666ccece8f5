/*
 * Defines the player's "request taxi" call: its text and speech, the exact keyword that recognises
 * it, and the taxi-to-runway request it files.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: "request taxi".
    /// </summary>
    public class TaxiToRunwayRequestAction : IFRPlayerAction
    {
        public TaxiToRunwayRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Taxi";
            // Called here so the action has its transmission and keyword from construction.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request taxi.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi.");

            parseEntry = new ParseEntry();
            // The single keyword is the whole phrase "request taxi", so "taxi" alone does not
            // match.
            parseEntry.NewEvaluator().NewKeyword("request taxi", KeywordParseRule.Exact);
        }

        /// <summary>
        /// A new taxi-to-runway request is created for this aircraft on each call.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new TaxiToRunwayRequest(aircraft);
    }
}
