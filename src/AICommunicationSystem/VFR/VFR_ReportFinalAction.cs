/*
 * A player action for the final report that returns a VFR_ReportFinalRequest. When isAU is set,
 * the call also names the current landing intention; otherwise it is just "<callsign>, final."
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportFinalAction : VFRPlayerAction
    {
        private bool isAU;

        public VFR_ReportFinalAction(Aircraft aircraft, CommonData commonData, bool isAU) : base(aircraft, commonData)
        {
            this.isAU = isAU;
            actionName = "Report Final";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // The Australian call names the landing intention.
            string intent = isAU ? US_VFR_ReportDownwindIntentionAction.IntentionWords(aircraft.AircraftStateFlags.vfrLandingIntention) : "";
            // The separator is only added to non-empty words, so the US form, or an intention with
            // no words, ends with "final." and has no stray comma.
            intent = string.IsNullOrEmpty(intent) ? "" : ", " + intent;
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, final{intent}.", $"{aircraft.AircraftData.CallsignSpoken}, final{intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("final", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_ReportFinalRequest(aircraft);
        }
    }
}
