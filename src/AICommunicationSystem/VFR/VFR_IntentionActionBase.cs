/*
 * Shared base for intention menu actions. Subclasses pass the request, the intent and optionally a
 * keyword, and the base builds the transmission and parser from them.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// An intention picked from a menu: "callsign, request intent.", parsed by its keyword.
    /// </summary>
    public abstract class VFR_IntentionActionBase : VFRPlayerAction
    {
        private readonly string request;
        private readonly string intent;
        private readonly string keyword;

        protected VFR_IntentionActionBase(Aircraft aircraft, CommonData commonData, string actionName, int priority, string request, string intent, string keyword = null) : base(aircraft, commonData)
        {
            this.actionName = actionName;
            this.priority = priority;
            this.request = request;
            this.intent = intent;
            // With no keyword given, the full intent phrase is what must be heard;
            // VFR_ArrivalIntentionAction passes a shorter one, e.g. "parking" for "to parking".
            this.keyword = keyword ?? intent;
            // Runs last, so every field it reads has already been set.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, {request} {intent}.", $"{aircraft.AircraftData.CallsignSpoken}, {request} {intent}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            mainEvaluator.keywords.Add(new ParseKeyword(keyword, KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }
    }
}
