/*
 * Asks a circuit aircraft to say its intentions and offers the pilot three replies, touch and go,
 * full stop and low approach, each as its own action. A final evaluator communication then pushes
 * the stored leg report script, so the original report runs again after the answer.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Asks a circuit aircraft that gave no landing intention for it, then runs its leg report again.
    /// </summary>
    public class VFR_QueryCircuitIntentionsScript : ScriptGenerator
    {
        private readonly ScriptGenerator reportScript;

        public VFR_QueryCircuitIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator reportScript)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.reportScript = reportScript;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, say intentions.", $"{callsignSpoken}, say intentions.");

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;
            foreach (AircraftStateFlags.VFRLandingIntention intention in new[] { AircraftStateFlags.VFRLandingIntention.TouchAndGo,
                AircraftStateFlags.VFRLandingIntention.FullStopLanding, AircraftStateFlags.VFRLandingIntention.LowApproach })
            {
                string words = US_VFR_ReportDownwindIntentionAction.IntentionWords(intention);
                // Each pass overwrites action and evaluator, so after the loop they hold the low
                // approach entry. The text form is capitalised and the spoken form is not.
                action = pilotComm.NewAction(TargetAircraft, commonData, words, true,
                    $"{StringUtilities.CapitalizeFirstInSentence(words)}, {callsignText}.", $"{words}, {callsignSpoken}.");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }

            script.NewEvaluatorCommunication(true).pushScriptOnStart = reportScript;
            return script;
        }
    }
}
