/*
 * Base for handling a VFR aircraft's circuit leg report. GenerateScript can stop at either of two
 * early stages: it first verifies a player's callsign by pushing a verifier that receives this
 * same generator, and if no intention is known it pushes a query script instead. Otherwise it
 * gathers the queue position, the follow-traffic text and, at the player airport, the IFR threat
 * decision, and passes them to the derived builder. The pending fields are not set anywhere in
 * this class; OnScriptComplete turns each true one into aircraft flags or IFR speed restrictions,
 * then calls the derived completion hook.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Handles circuit leg reports for VFR aircraft: verifies the callsign, queries
    // intentions when none are known, then builds the sequencing and clearance
    // communication from the circuit queue and the IFR threat evaluation.
    public abstract class VFR_ReportCircuitLegScriptBase : ScriptGenerator
    {
        private bool skipCallsignCheck;
        private bool hasReportedIntentions;

        protected bool pendingExtend   = false;
        protected bool pendingOrbit    = false;
        protected bool pendingVfrPriority  = false;
        protected bool pendingTrafficInSight = false;
        protected bool pendingDirectClearance  = false;
        protected bool pendingSequencedClearance = false;
        /// <summary>
        /// Assigned only at the player airport, in GenerateScript; elsewhere it keeps its earlier
        /// value, which is null on a fresh instance.
        /// </summary>
        protected Aircraft ifrAircraftToSlow = null;
        protected float ifrDistNm = 0f;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract bool ValidateIntention(Aircraft aircraft, List<string> cachedWords);
        protected abstract ScriptGenerator CreateQueryIntentionsScript();
        protected abstract void BuildCircuitLegCommunication(Script script,
            CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo,
            int queuePos, string numberText, string followTraffic,
            string runwayId, TextSpeakPhrase tsRunway);

        protected VFR_ReportCircuitLegScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
            this.hasReportedIntentions = hasReportedIntentions;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                var verifyEval = script.NewEvaluatorCommunication(true);
                // The flag is set on this instance before it is handed to the verifier, so a later
                // GenerateScript call on the same object goes straight past this check. AI
                // aircraft never enter this branch.
                skipCallsignCheck = true;
                var callsignToConfirm = GetCallsignVerificationPhrase();
                verifyEval.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, callsignToConfirm);
                return script;
            }

            var words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;

            // The intention query is pushed only when all three conditions hold: the words fail
            // validation, no landing intention is recorded, and the constructor was not told
            // intentions were reported. If any one fails, the report goes ahead.
            if (!ValidateIntention(TargetAircraft, words)
                && TargetAircraft.AircraftStateFlags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None
                && !hasReportedIntentions)
            {
                var evalComm = script.NewEvaluatorCommunication(false);
                evalComm.pushScriptOnStart = CreateQueryIntentionsScript();
                return script;
            }

            string rwyId = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase runwayTextSpeak = ScriptCommon.ReturnTextSpeakRunway(rwyId, ControllerAI.Region);

            // numberText is the queue position in words, and followTraffic is built from the same
            // position and runway.
            int queuePos = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, rwyId);
            string numberText = StringUtilities.NumberToWords(queuePos);
            string followTraffic = ScriptCommon.ReturnTrafficSequencingText(TargetAircraft, ControllerAI, rwyId, queuePos);

            var ifrDecision = IfrSequencingDecision.NoThreat;
            string ifrTrafficInfo = "";
            // Reset on each pass; away from the player airport the decision stays NoThreat, with
            // no traffic text and a distance of 0.
            ifrDistNm = 0f;
            if (ControllerAI.Airport.isPlayerAirport)
            {
                var decision = ScriptCommon.EvaluateIfrThreatWithDistance(
                    ControllerAI.Airport.airportInstance.RunwayController, rwyId, TargetAircraft);
                ifrDecision = decision.Item1;
                ifrAircraftToSlow = decision.Item2;
                ifrDistNm = decision.Item3;
                ifrTrafficInfo = decision.Item4;
            }

            BuildCircuitLegCommunication(script, commonData, ifrDecision, ifrTrafficInfo, queuePos, numberText,
                followTraffic, rwyId, runwayTextSpeak);

            return script;
        }

        public override void OnScriptComplete()
        {
            // The blocks run in order, so if both pendingExtend and pendingOrbit are true, the
            // orbit block runs last and leaves isOrbiting true and isExtendingDownwind false.
            if (pendingExtend)
            {
                TargetAircraft.AircraftStateFlags.isExtendingDownwind = true;
                TargetAircraft.AircraftStateFlags.isOrbiting = false;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            }
            if (pendingOrbit)
            {
                TargetAircraft.AircraftStateFlags.isOrbiting = true;
                TargetAircraft.AircraftStateFlags.isExtendingDownwind = false;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
                if (TargetAircraft.AircraftStateFlags.lastKnownCircuitLeg == CircuitLeg.Downwind)
                    TargetAircraft.AircraftStateFlags.orbitAwaitingLegDeparture = true;
            }
            if (pendingVfrPriority)
            {
                TargetAircraft.AircraftStateFlags.vfrSequencedAheadOfIfr = true;
                // Only an AI-flown IFR aircraft is slowed; if it is player-flown, or there is
                // none, the VFR aircraft is still flagged as sequenced ahead.
                if (ifrAircraftToSlow != null && !ifrAircraftToSlow.IsPlayer)
                {
                    float approachSpeedKnots = ScriptCommon.EstimateApproachSpeedKnots(ifrAircraftToSlow);
                    // For example, an estimate of 120 kt × 0.5144444 ≈ 61.7 m/s.
                    ifrAircraftToSlow.SetDesiredSpeed(approachSpeedKnots * 0.5144444f); // knots to m/s
                    ifrAircraftToSlow.AircraftStateFlags.blockSpeedInstructions = true;
                    ifrAircraftToSlow.AircraftStateFlags.delayedForVfrCircuit = true;
                }
            }
            if (pendingTrafficInSight)
            {
                TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
                // The awaiting flag is set before the readback check, and actions are refreshed
                // only if the flag is still set after it.
                ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
                if (TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                    ControllerAI.TryRefreshActions(TargetAircraft);
            }
            if (pendingSequencedClearance)
            {
                TargetAircraft.AircraftStateFlags.sequencedAwaitingClearance = true;
                TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            }
            // The derived hook runs last, after every pending flag has been applied.
            OnCircuitLegScriptComplete();
        }

        protected virtual void OnCircuitLegScriptComplete() { }
    }
}
