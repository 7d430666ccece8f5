
/*
 * Clears an aircraft direct to a fix, either by voice or as a CPDLC message. The fix name and the
 * optional restriction arrive already phrased in text and spoken forms. When the exchange
 * completes, the controller is asked to refresh the aircraft's available actions.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft direct to a fix, with its altitude restriction.
    /// </summary>
    public class ClearedDirectScript : ScriptGenerator
    {
        private TextSpeakPhrase fixName;
        private TextSpeakPhrase constraint;
        private bool dumpFlightPlan;

        public ClearedDirectScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase fixName, TextSpeakPhrase constraint, bool dumpFlightPlan) : base(targetAircraft, controllerAI, isProxy)
        {
            this.fixName = fixName;
            this.constraint = constraint;
            this.dumpFlightPlan = dumpFlightPlan;
        }

        public override Script GenerateScript()
        {
            // An empty restriction adds nothing; otherwise it is joined with a comma, e.g. fix
            // ABCDE and restriction 'at or above X' give 'proceed direct ABCDE, at or above X'.
            // The text and spoken forms are tested separately, so one can carry the restriction
            // while the other does not.
            string restriction = string.IsNullOrEmpty(constraint.text) ? string.Empty : ", " + constraint.text;
            string restrictionSpoken = string.IsNullOrEmpty(constraint.speak) ? string.Empty : ", " + constraint.speak;
            // The fix text is passed as the keyword, with no parse rule given.
            return NewInstruction(new TextSpeakPhrase($"proceed direct {fixName.text}{restriction}", $"proceed direct {fixName.speak}{restrictionSpoken}"),
                new TextSpeakPhrase($"Direct {fixName.text}{restriction}", $"direct {fixName.speak}{restrictionSpoken}"), fixName.text);
        }

        public override CPDLCSystem.CPDLCScript GenerateCpdlcScript()
        {
            CPDLCSystem.CPDLCScript script = new CPDLCSystem.CPDLCScript();
            // The CPDLC message names only the fix, so any restriction is never sent on this path.
            script.CPDLCMessagesInScript.Add(new CPDLCSystem.CPDLCMessage.Message(string.Empty, string.Empty, CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC,
                $"PROCEED DIRECT TO {fixName.text}", new CPDLCSystem.CPDLCHeader(string.Empty, CPDLCSystem.CPDLCHeader.ResponseRequired.WU)));
            return script;
        }

        public override void OnScriptComplete()
        {
            // Runs only after the exchange is complete, so the refreshed actions are built once
            // the clearance has been given.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
