/*
 * A player action asking to change frequency, worded by region and airport name, that raises a
 * VFR_FrequencyChangeRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_FrequencyChangeRequestAction : VFRPlayerAction
    {
        private ControllerAI.AIRegion region;
        private string airportName;

        public VFR_FrequencyChangeRequestAction(Aircraft aircraft, CommonData commonData, ControllerAI.AIRegion region, string airportName) : base(aircraft, commonData)
        {
            this.region = region;
            this.airportName = airportName;
            actionName = "Request Frequency Change";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Outside the US the call also reports leaving the control zone.
            string zone = region == ControllerAI.AIRegion.US || string.IsNullOrEmpty(airportName) ? "" : $" leaving the {airportName} control zone,";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText},{zone} request frequency change.", $"{aircraft.AircraftData.CallsignSpoken},{zone} request frequency change.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            // Either phrase matches the request.
            mainEvaluator.keywords.Add(new ParseKeyword("frequency change", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("request frequency", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_FrequencyChangeRequest(aircraft);
        }
    }
}
