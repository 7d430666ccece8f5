/*
 * A menu action for one offered intersection. When chosen, it records that intersection on the
 * aircraft and raises a VFR_IntersectionDepartureRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionDepartureChoiceAction : VFRPlayerAction
    {
        private IntersectionDeparturePoint point;

        public VFR_IntersectionDepartureChoiceAction(Aircraft aircraft, CommonData commonData, IntersectionDeparturePoint point, int priority) : base(aircraft, commonData)
        {
            this.point = point;
            this.priority = priority;
            actionName = "Intersection: " + point.taxiwayIcao;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            string spoken = WordConverter.ConvertLettersToPhonetic(point.taxiwayIcao);
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request departure from intersection {point.taxiwayIcao}.", $"{aircraft.AircraftData.CallsignSpoken}, request departure from intersection {spoken}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            // The keyword is the phonetic spelling, so the pilot must say the taxiway phonetically
            // rather than as the written letters.
            mainEvaluator.keywords.Add(new ParseKeyword(spoken, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Stores the chosen taxiway and remaining length in the flags;
            // VFR_IntersectionDepartureRequestAction raises the same request type without setting
            // them.
            aircraft.AircraftStateFlags.isIntersectionDeparture = true;
            aircraft.AircraftStateFlags.intersectionTaxiwayIcao = point.taxiwayIcao;
            aircraft.AircraftStateFlags.intersectionToraFeet = point.remainingFeet;
            aircraft.AircraftStateFlags.requestedIntersectionIcao = point.taxiwayIcao;
            // The runway entry point becomes this intersection's hold-short position.
            aircraft.SetValidatedRunwayEntryPoint(point.holdShortPosition);
            aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = false;
            return new VFR_IntersectionDepartureRequest(aircraft);
        }
    }
}
