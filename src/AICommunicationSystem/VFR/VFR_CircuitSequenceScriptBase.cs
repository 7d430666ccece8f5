/*
 * Turns a circuit leg report into a sequencing reply, leaving the reportFinal and wilco suffixes
 * to regional subclasses. Callsign checks and intention handling come from
 * VFR_ReportCircuitLegScriptBase; this class adds a downwind verification prompt and the US
 * downwind intention parser. The sequencing decision selects both the controller's text and a
 * short readback. Three of the decisions also set a pending flag on the base.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// A circuit leg report answered with the place in the sequence, in the region's words.
    /// </summary>
    public abstract class VFR_CircuitSequenceScriptBase : VFR_ReportCircuitLegScriptBase
    {
        /// <summary>
        /// Both suffixes are added with no separator, so any leading comma or space must be part of
        /// the value; an empty string adds nothing.
        /// </summary>
        private readonly string reportFinal;
        private readonly string wilco;

        protected VFR_CircuitSequenceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions, string reportFinal, string wilco)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
            this.reportFinal = reportFinal;
            this.wilco = wilco;
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft on downwind, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            // Intention parsing is shared with the US downwind script for every region.
            return US_VFR_ReportDownwindScript.ParseIntention(aircraft, cachedWords);
        }

        /// <summary>
        /// The place in the circuit and the traffic to follow; runway traffic extends the
        /// downwind and an arrival ahead is to be reported in sight.
        /// </summary>
        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic,
            string runwayId, TextSpeakPhrase tsRunway)
        {
            string text;
            string readback;
            switch (decision)
            {
                case IfrSequencingDecision.RunwayOccupied:
                    // Records the extension in its pending flag; no sequence number is given in
                    // this case.
                    pendingExtend = true;
                    text = $"extend downwind, {trafficInfo}, I will call your base.";
                    readback = "Extend downwind";
                    break;
                case IfrSequencingDecision.FollowIfr:
                    pendingTrafficInSight = true;
                    // The caller's numberText is replaced by the words for queuePos + 1, so a
                    // queuePos of 1 gives the words for 2.
                    numberText = StringUtilities.NumberToWords(queuePos + 1);
                    text = $"number {numberText}, follow the {trafficInfo}{reportFinal}. Report traffic in sight.";
                    readback = $"Number {numberText}";
                    break;
                case IfrSequencingDecision.VfrPriority:
                    // The aircraft goes ahead of the reported traffic, so the number is always
                    // one.
                    pendingVfrPriority = true;
                    text = $"number one, ahead of the {trafficInfo}{reportFinal}.";
                    readback = "Number one";
                    break;
                default:
                    // Example: numberText "three", followTraffic "traffic on base" and an empty
                    // reportFinal give "number three, traffic on base.".
                    string follow = string.IsNullOrEmpty(followTraffic) ? "" : ", " + followTraffic;
                    text = $"number {numberText}{follow}{reportFinal}.";
                    readback = $"Number {numberText}";
                    break;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {text}", $"{callsignSpoken}, {text}");
            // The info box shows the readback text as the sequence, e.g. "Extend downwind".
            atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", readback);
            atcComm.infoBoxItemData.NewInfoBoxItem("Intention", TargetAircraft.AircraftStateFlags.vfrLandingIntentionText);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{readback}{wilco}, {callsignText}.", $"{readback}{wilco}, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
