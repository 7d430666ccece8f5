using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportBaseScript : VFR_ReportCircuitLegScriptBase
    {
        public AU_VFR_ReportBaseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft on downwind, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            return US_VFR_ReportDownwindScript.ParseIntention(aircraft, cachedWords);
        }

        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new VFR_QueryCircuitIntentionsScript(TargetAircraft, ControllerAI, IsProxy,
                new AU_VFR_ReportBaseScript(TargetAircraft, ControllerAI, IsProxy, true));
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
                    pendingExtend = true;
                    text = $"extend downwind, {trafficInfo}, I will call your base.";
                    readback = "Extend downwind";
                    break;
                case IfrSequencingDecision.FollowIfr:
                    pendingTrafficInSight = true;
                    numberText = StringUtilities.NumberToWords(queuePos + 1);
                    text = $"number {numberText}, follow the {trafficInfo}. Report traffic in sight.";
                    readback = $"Number {numberText}";
                    break;
                case IfrSequencingDecision.VfrPriority:
                    pendingVfrPriority = true;
                    text = $"number one, ahead of the {trafficInfo}.";
                    readback = "Number one";
                    break;
                default:
                    string follow = string.IsNullOrEmpty(followTraffic) ? "" : ", " + followTraffic;
                    text = $"number {numberText}{follow}.";
                    readback = $"Number {numberText}";
                    break;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {text}", $"{callsignSpoken}, {text}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", readback);
            atcComm.infoBoxItemData.NewInfoBoxItem("Intention", TargetAircraft.AircraftStateFlags.vfrLandingIntentionText);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{readback}, {callsignText}.", $"{readback}, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
