/*
 * UK circuit-sequence script that passes ", report final" and ", wilco" as its two closing
 * wordings, where the Australian version passes empty strings.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionsScript : VFR_CircuitSequenceScriptBase
    {
        public UK_VFR_ReportIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions, ", report final", ", wilco")
        {
        }

        /// <summary>
        /// The query script's follow-up is a fresh instance built with skipCallsignCheck set to
        /// true and hasReportedIntentions left at its default of false.
        /// </summary>
        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new VFR_QueryCircuitIntentionsScript(TargetAircraft, ControllerAI, IsProxy,
                new UK_VFR_ReportIntentionsScript(TargetAircraft, ControllerAI, IsProxy, true));
        }
    }
}
