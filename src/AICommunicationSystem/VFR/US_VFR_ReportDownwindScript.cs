/*
 * Handles the US downwind report within the circuit sequence, which the base class runs. This
 * subclass gives the ", report final" suffix and builds the intention query, which is handed a
 * fresh instance with the callsign check skipped. It also words the leg call when traffic is
 * ahead, and ParseIntention reads the landing intention from the pilot's cached words.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindScript : VFR_CircuitSequenceScriptBase
    {
        public US_VFR_ReportDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions, ", report final", "")
        {
        }

        /// <summary>
        /// The first intention the pilot's words name becomes the landing intention. AI traffic
        /// keeps its own, touch and go when it has none.
        /// </summary>
        internal static bool ParseIntention(Aircraft aircraft, List<string> cachedWords)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // For AI traffic the words are ignored and the result is always true: the current
            // intention is kept, else the last one, else TouchAndGo.
            if (!aircraft.IsPlayer)
            {
                if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None)
                    flags.vfrLandingIntention = flags.lastVfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None
                        ? AircraftStateFlags.VFRLandingIntention.TouchAndGo : flags.lastVfrLandingIntention;
                return true;
            }

            string said = string.Join(" ", cachedWords).ToLower();
            // The checks run top to bottom and the first match wins, so "touch and go then full
            // stop" gives TouchAndGo, and "landing" alone gives FullStopLanding.
            AircraftStateFlags.VFRLandingIntention found =
                said.Contains("touch") ? AircraftStateFlags.VFRLandingIntention.TouchAndGo :
                said.Contains("stop and go") ? AircraftStateFlags.VFRLandingIntention.StopAndGo :
                said.Contains("low approach") ? AircraftStateFlags.VFRLandingIntention.LowApproach :
                said.Contains("option") ? AircraftStateFlags.VFRLandingIntention.TheOption :
                said.Contains("full stop") || said.Contains("landing") ? AircraftStateFlags.VFRLandingIntention.FullStopLanding :
                AircraftStateFlags.VFRLandingIntention.None;
            // With no intention word found, false is returned and both flags are left as they
            // were.
            if (found == AircraftStateFlags.VFRLandingIntention.None) return false;

            flags.vfrLandingIntention = found;
            flags.lastVfrLandingIntention = found;
            return true;
        }

        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            // The query script is handed a new downwind script with skipCallsignCheck true and
            // hasReportedIntentions left false.
            return new VFR_QueryCircuitIntentionsScript(TargetAircraft, ControllerAI, IsProxy,
                new US_VFR_ReportDownwindScript(TargetAircraft, ControllerAI, IsProxy, true));
        }

        /// <summary>
        /// With traffic ahead the pilot is told to follow it and report it in sight, and the
        /// clearance comes with the sighting; otherwise the sequence as the other regions give it,
        /// the clearance coming with the final report.
        /// </summary>
        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic,
            string runwayId, TextSpeakPhrase tsRunway)
        {
            // The base wording is used when the runway is occupied, or when no IFR traffic is
            // followed and the queue position is 1 or less. For example, queuePos 1 with any
            // decision other than FollowIfr goes to the base.
            if (decision == IfrSequencingDecision.RunwayOccupied || (decision != IfrSequencingDecision.FollowIfr && queuePos <= 1))
            {
                base.BuildCircuitLegCommunication(script, commonData, decision, trafficInfo, queuePos, numberText, followTraffic, runwayId, tsRunway);
                return;
            }

            // These base-class flags record that a traffic-in-sight report is awaited and that the
            // clearance is still to come.
            pendingTrafficInSight = true;
            pendingSequencedClearance = true;
            // When following IFR traffic, the call names it from trafficInfo. Otherwise it uses
            // followTraffic, or the generic "follow the traffic" when that is empty.
            string traffic = decision == IfrSequencingDecision.FollowIfr ? "follow the " + trafficInfo
                : string.IsNullOrEmpty(followTraffic) ? "follow the traffic" : followTraffic;
            // When following IFR traffic the number is one more than the queue position, so
            // queuePos 1 gives "number two"; otherwise it is queuePos itself.
            numberText = StringUtilities.NumberToWords(decision == IfrSequencingDecision.FollowIfr ? queuePos + 1 : queuePos);
            string text = $"number {numberText}, {traffic}, report traffic in sight.";
            string readback = $"Number {numberText}, looking for the traffic";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {text}", $"{callsignSpoken}, {text}");
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{readback}, {callsignText}.", $"{readback}, {callsignSpoken}.");
            action.cacheTranscription = true;
            // The readback evaluator is created without keywords.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
