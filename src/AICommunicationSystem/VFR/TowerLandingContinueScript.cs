/*
 * Generates the tower's "continue" call for an aircraft whose landing clearance must wait. The
 * call includes the aircraft's queue number when it is not first and wording that depends on the
 * controller's VFR region. A player aircraft still awaiting a callsign check first gets a
 * verification script that is handed this generator.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// The runway is not free yet: the aircraft continues and is cleared once it is.
    /// </summary>
    public class TowerLandingContinueScript : ScriptGenerator
    {
        /// <summary>
        /// Starts from the constructor argument and is set to true once a verification script has
        /// been queued by this instance.
        /// </summary>
        private bool skipCallsignCheck;

        public TowerLandingContinueScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                // The flag is set before the verifier is queued, so any later GenerateScript call
                // on this instance skips this branch. This holds even though the verifier receives
                // this same generator.
                skipCallsignCheck = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, new TextSpeakPhrase("Aircraft on final, say callsign."));
            }

            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            int position = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            // Position 2 yields ", number " plus NumberToWords(2). Position 1 or lower leaves the
            // callsign followed directly by the comma before continueText.
            string number = position > 1 ? ", number " + StringUtilities.NumberToWords(position) : "";
            // Only the US region gets "continue, expect late landing clearance"; every other
            // region gets "continue approach".
            string continueText = ControllerAI.VFRAIRegion == ControllerAI.AIRegion.US ? "continue, expect late landing clearance" : "continue approach";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}{number}, {continueText}.", $"{callsignSpoken}{number}, {continueText}.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Continue, {callsignText}.", $"Continue, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            return script;
        }
    }
}
