/*
 * Australian circuit-sequence script that passes empty strings for both closing wordings, where
 * the UK version passes ", report final" and ", wilco".
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportBaseScript : VFR_CircuitSequenceScriptBase
    {
        public AU_VFR_ReportBaseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions, "", "")
        {
        }

        /// <summary>
        /// The query script is handed a fresh instance as its follow-up. That instance has
        /// skipCallsignCheck set to true and hasReportedIntentions left at false.
        /// </summary>
        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new VFR_QueryCircuitIntentionsScript(TargetAircraft, ControllerAI, IsProxy,
                new AU_VFR_ReportBaseScript(TargetAircraft, ControllerAI, IsProxy, true));
        }
    }
}
