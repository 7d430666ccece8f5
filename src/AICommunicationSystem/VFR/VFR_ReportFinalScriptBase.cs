/*
 * Provides the shared GenerateScript for replies to a VFR aircraft's report on final, leaving the
 * callsign query phrase and the clearance communication to subclasses. For a player aircraft not
 * yet verified, it first adds a callsign check. It then fills the runway fields, marks the
 * aircraft as landing and cleared, and calls the subclass hook.
 */
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public abstract class VFR_ReportFinalScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Filled at the start of GenerateScript and read by subclasses in their hook.
        /// </summary>
        protected CommonData commonData;
        protected string runwayId;
        protected TextSpeakPhrase tsRunway;
        private bool skipCallsignCheck;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildReportFinalCommunication(Script script);

        protected VFR_ReportFinalScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;

            Script script = new(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
                // Cleared before the verifier is built and given this instance, so any later
                // GenerateScript on this instance skips the check.
                skipCallsignCheck = true;

                TextSpeakPhrase verificationPhrase = GetCallsignVerificationPhrase();

                evaluatorCommunication.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft,
                    ControllerAI,
                    IsProxy,
                    this,
                    verificationPhrase);
            }

            // Set before the hook because subclasses read runwayId and tsRunway there.
            runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // The landing flags are set when the script is generated, not on completion;
            // OnScriptComplete does nothing.
            TargetAircraft.AircraftStateFlags.isLandingPhase = true;
            TargetAircraft.AircraftStateFlags.hasLandingClearance = true;

            BuildReportFinalCommunication(script);

            return script;
        }

        public override void OnScriptComplete()
        {
        }
    }
}
