using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindScript : VFR_ReportCircuitLegScriptBase
    {
        public US_VFR_ReportDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft on downwind, say callsign.");
        }

        protected override bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
        {
            return ParseIntention(aircraft, cachedWords);
        }

        /// <summary>
        /// The first intention the pilot's words name becomes the landing intention. AI traffic
        /// keeps its own, touch and go when it has none.
        /// </summary>
        internal static bool ParseIntention(Aircraft aircraft, List<string> cachedWords)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!aircraft.IsPlayer)
            {
                if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None)
                    flags.vfrLandingIntention = flags.lastVfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None
                        ? AircraftStateFlags.VFRLandingIntention.TouchAndGo : flags.lastVfrLandingIntention;
                return true;
            }

            string said = string.Join(" ", cachedWords).ToLower();
            AircraftStateFlags.VFRLandingIntention found =
                said.Contains("touch") ? AircraftStateFlags.VFRLandingIntention.TouchAndGo :
                said.Contains("stop and go") ? AircraftStateFlags.VFRLandingIntention.StopAndGo :
                said.Contains("low approach") ? AircraftStateFlags.VFRLandingIntention.LowApproach :
                said.Contains("option") ? AircraftStateFlags.VFRLandingIntention.TheOption :
                said.Contains("full stop") || said.Contains("landing") ? AircraftStateFlags.VFRLandingIntention.FullStopLanding :
                AircraftStateFlags.VFRLandingIntention.None;
            if (found == AircraftStateFlags.VFRLandingIntention.None) return false;

            flags.vfrLandingIntention = found;
            flags.lastVfrLandingIntention = found;
            return true;
        }

        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new VFR_QueryCircuitIntentionsScript(TargetAircraft, ControllerAI, IsProxy,
                new US_VFR_ReportDownwindScript(TargetAircraft, ControllerAI, IsProxy, true));
        }

        /// <summary>
        /// Number one with a free runway is cleared at once; with traffic ahead the pilot is told
        /// to follow it and report it in sight, and the clearance comes with the sighting.
        /// </summary>
        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic,
            string runwayId, TextSpeakPhrase tsRunway)
        {
            string text;
            string readback;
            if (decision == IfrSequencingDecision.RunwayOccupied)
            {
                pendingExtend = true;
                text = $"extend downwind, {trafficInfo}, I will call your base.";
                readback = "Extend downwind";
            }
            else if (decision == IfrSequencingDecision.FollowIfr || queuePos > 1)
            {
                pendingTrafficInSight = true;
                pendingSequencedClearance = true;
                string traffic = decision == IfrSequencingDecision.FollowIfr ? "follow the " + trafficInfo
                    : string.IsNullOrEmpty(followTraffic) ? "follow the traffic" : followTraffic;
                numberText = StringUtilities.NumberToWords(decision == IfrSequencingDecision.FollowIfr ? queuePos + 1 : queuePos);
                text = $"number {numberText}, {traffic}, report traffic in sight.";
                readback = $"Number {numberText}, looking for the traffic";
            }
            else
            {
                pendingDirectClearance = true;
                pendingVfrPriority = decision == IfrSequencingDecision.VfrPriority;
                string clearance = ScriptCommon.GetVFRIntentionClearanceText(TargetAircraft.AircraftStateFlags.vfrLandingIntention);
                string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
                wind = string.IsNullOrEmpty(wind) ? "" : wind.Replace("000", "360") + ", ";
                text = $"{wind}runway {{0}}, {clearance}.";
                readback = $"Runway {{0}}, {clearance}";
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, " + string.Format(text, tsRunway.text), $"{callsignSpoken}, " + string.Format(text, tsRunway.speak));
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", StringUtilities.CapitalizeFirstInSentence(clearance));
                atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
                atcComm.infoBoxItemData.additive = false;
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    string.Format(readback, tsRunway.text) + $", {callsignText}.", string.Format(readback, tsRunway.speak) + $", {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
                return;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {text}", $"{callsignSpoken}, {text}");
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{readback}, {callsignText}.", $"{readback}, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        /// <summary>
        /// A clearance given on downwind puts the aircraft in its landing phase, as a final report would.
        /// </summary>
        protected override void OnCircuitLegScriptComplete()
        {
            if (!pendingDirectClearance) return;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            flags.hasReportedFinal = true;
            flags.isLandingPhase = true;
            flags.hasLandingClearance = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
