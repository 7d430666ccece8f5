/*
 * Builds the US tower reply to a VFR traffic-in-sight report that also clears the aircraft to
 * land. It puts together the follow-traffic text, the wind, the runway and an optional wake
 * caution, then marks the aircraft as on final and cleared. It then adds two ATC phrasings,
 * info-box entries and the expected pilot readback. The base class creates the script and calls
 * this builder, and completion does nothing, so every state change happens while the script is
 * built.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Handles traffic-in-sight that also carries the landing clearance.
    public class US_VFR_TrafficInSightWithClearanceScript : VFR_TrafficInSightScriptBase
    {
        public US_VFR_TrafficInSightWithClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        protected override void BuildTrafficInSightCommunication(Script script)
        {
            var commonData = ControllerAI.CommonData;
            var flags = TargetAircraft.AircraftStateFlags;

            string intentionClearanceText = ScriptCommon.GetVFRIntentionClearanceText(flags.vfrLandingIntention);
            string capIntentionClearanceText = StringUtilities.CapitalizeFirstInSentence(intentionClearanceText);

            string rwyId = flags.assignedRunway;
            TextSpeakPhrase runwayTextSpeak = ScriptCommon.ReturnTextSpeakRunway(rwyId, ControllerAI.Region);
            string windText = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // The trailing ", " is added only to non-empty wind text, so a missing wind report
            // drops out of the phrase without leaving a stray separator.
            windText = string.IsNullOrEmpty(windText) ? string.Empty : windText + ", ";
            // Replace changes every "000" in the formatted wind text, wherever it appears, into
            // "360".
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000"))
                windText = windText.Replace("000", "360");

            string followTraffic = "";
            // Named traffic is looked up only at the player airport. Elsewhere, or when no
            // incoming aircraft is found, the generic "follow the traffic, " below is used.
            if (ControllerAI.Airport.isPlayerAirport)
            {
                var threat = ControllerAI.Airport.airportInstance.RunwayController
                    .ReturnClosestIncomingAircraft(rwyId, TargetAircraft);
                if (threat.Item1 != null)
                {
                    // If the aircraft data or its airframe name is null, the word "traffic" is
                    // used, which gives the same text as the generic fallback.
                    string threatCallsign = threat.Item1.AircraftData?.AirframeName ?? "traffic";
                    followTraffic = $"follow the {threatCallsign}, ";
                }
            }
            if (string.IsNullOrEmpty(followTraffic))
                followTraffic = "follow the traffic, ";

            string wakeList = "";
            if (ControllerAI.Airport.isPlayerAirport)
            {
                var runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                // The caution is added only when wake is recorded on the runway and the last
                // recorded wake type compares greater than the target's own airframe wake type; an
                // equal or lower value gets no caution.
                if (runwayController.ReturnWakeOnRunwayById(rwyId) &&
                    runwayController.ReturnLastWakeOnRunwayById(rwyId) > TargetAircraft.AircraftData.AirframeWakeType)
                    wakeList = " Caution wake turbulence.";
            }

            // These flags are set while the script is built rather than on completion, so the
            // aircraft counts as cleared and no longer waiting in sequence as soon as the script
            // is generated.
            flags.hasReportedFinal = true;
            flags.isLandingPhase = true;
            flags.hasLandingClearance = true;
            flags.sequencedAwaitingClearance = false;

            atcComm = script.NewAtcCommunication(false);
            // Both phrases carry the same content; the second puts the wind after the runway
            // instead of before it.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {followTraffic}{windText}runway {runwayTextSpeak.text}, " + intentionClearanceText + "." + wakeList,
                $"{callsignSpoken}, {followTraffic}{windText}runway {runwayTextSpeak.speak}, " + intentionClearanceText + "." + wakeList
            );
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {followTraffic}runway {runwayTextSpeak.text}, {windText}" + intentionClearanceText + "." + wakeList,
                $"{callsignSpoken}, {followTraffic}runway {runwayTextSpeak.speak}, {windText}" + intentionClearanceText + "." + wakeList
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", capIntentionClearanceText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", runwayTextSpeak.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback repeats the capitalised clearance text and the runway, then the
            // callsign, in both display and spoken forms.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{capIntentionClearanceText} runway {runwayTextSpeak.text}, {callsignText}.",
                $"{capIntentionClearanceText} runway {runwayTextSpeak.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        public override void OnScriptComplete() { }
    }
}
