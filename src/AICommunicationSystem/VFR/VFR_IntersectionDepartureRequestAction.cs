/*
 * A player action asking in general for an intersection departure, with no intersection named,
 * that raises a VFR_IntersectionDepartureRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionDepartureRequestAction : VFRPlayerAction
    {
        public VFR_IntersectionDepartureRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Intersection Departure";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request intersection departure.", $"{aircraft.AircraftData.CallsignSpoken}, request intersection departure.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("intersection departure", KeywordParseRule.Exact, "", ""));
            // The plain word "intersection" also matches.
            mainEvaluator.keywords.Add(new ParseKeyword("intersection", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // No intersection is chosen here, unlike VFR_IntersectionDepartureChoiceAction, which
            // sets the intersection flags before returning this same request type.
            return new VFR_IntersectionDepartureRequest(aircraft);
        }
    }
}
