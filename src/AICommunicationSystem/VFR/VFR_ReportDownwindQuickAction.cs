/*
 * A one-tap downwind report that repeats the aircraft's last landing intention. The call names
 * that intention, and choosing the action makes it the current intention before returning a
 * VFR_ReportDownwindRequest.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportDownwindQuickAction : VFRPlayerAction
    {
        public VFR_ReportDownwindQuickAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // The label reads vfrLandingIntentionText once, at construction, and RegenerateAction
            // does not rebuild it; the phrase uses lastVfrLandingIntention each time it is
            // regenerated.
            actionName = "Downwind: " + aircraft.AircraftStateFlags.vfrLandingIntentionText;
            priority = 1;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            string intent = US_VFR_ReportDownwindIntentionAction.IntentionWords(aircraft.AircraftStateFlags.lastVfrLandingIntention);
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, downwind, {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, downwind, {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Repeats the last chosen intention.
            aircraft.AircraftStateFlags.vfrLandingIntention = aircraft.AircraftStateFlags.lastVfrLandingIntention;
            return new VFR_ReportDownwindRequest(aircraft);
        }
    }
}
