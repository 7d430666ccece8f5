/*
 * Generates the approval of a VFR frequency change. For a player aircraft that has not been
 * verified yet, an evaluator step first pushes a callsign verification script, which is given this
 * generator. Then the subclass adds its wording through BuildFrequencyChangeCommunication, using
 * the controller's common data.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for approving a VFR frequency change. The listener clears the VFR flags before
    /// the script is generated, so nothing here reads them.
    /// </summary>
    public abstract class VFR_RequestFrequencyChangeScriptBase : ScriptGenerator
    {
        /// <summary>
        /// This starts from the constructor argument and changes to true at most once, never back.
        /// </summary>
        private bool skipCallsign;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildFrequencyChangeCommunication(Script script, CommonData commonData);

        protected VFR_RequestFrequencyChangeScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
                // The flag is set before the verification script is created, so any later
                // GenerateScript on this instance goes straight to the subclass wording.
                skipCallsign = true;
                evaluatorCommunication.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, GetCallsignVerificationPhrase());
            }

            BuildFrequencyChangeCommunication(script, ControllerAI.CommonData);
            return script;
        }
    }
}
