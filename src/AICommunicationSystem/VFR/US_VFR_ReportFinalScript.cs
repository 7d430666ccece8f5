/*
 * Builds this region's clearance for a VFR aircraft reporting final, as the override of
 * VFR_ReportFinalScriptBase's communication hook. The clearance phrase is derived from the
 * aircraft's landing intention through ScriptCommon. It is combined with wind, circuit queue
 * position and a possible wake warning into the ATC call and the pilot's readback. Unlike the UK
 * variant, it adds no 'surface' prefix, no go-around report and no hand-circuit instruction, and
 * it uses the normal callsign in both call and readback.
 */
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportFinalScript : VFR_ReportFinalScriptBase
    {
        public US_VFR_ReportFinalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck = false, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            // This region's callsign query addresses the aircraft on final.
            return new TextSpeakPhrase("Aircraft on final, say callsign.");
        }

        protected override void BuildReportFinalCommunication(Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            // The clearance text is derived here from vfrLandingIntention, not read from
            // vfrLandingClearanceText.
            string clearanceText = ScriptCommon.GetVFRIntentionClearanceText(asf.vfrLandingIntention);

            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // Wind is followed by ', ' to sit before 'runway'. Every '000' is rewritten to '360',
            // and an empty wind adds nothing.
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $"{wind}, ";
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            // Positions 1 or below omit the sequence number. Higher positions insert ', number '
            // plus the word form after the callsign.
            int position = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            string noText = StringUtilities.NumberToWords(position);

            string wakeText = "";
            // Wake caution is checked only at the player's airport, when the runway's last wake
            // compares greater than this aircraft's wake type.
            if (ControllerAI.Airport.isPlayerAirport)
            {
                var runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                if (runwayController.ReturnWakeOnRunwayById(runwayId))
                {
                    if (runwayController.ReturnLastWakeOnRunwayById(runwayId) > TargetAircraft.AircraftData.AirframeWakeType)
                        wakeText = " Caution wake turbulence.";
                }
            }

            // ATC transmission
            atcComm = script.NewAtcCommunication();
            if (position <= 1)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + wind + "runway " + tsRunway.text + ", " + clearanceText + "." + wakeText,
                    callsignSpoken + ", " + wind + "runway " + tsRunway.speak + ", " + clearanceText + "." + wakeText);
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", number " + noText + ", " + wind + "runway " + tsRunway.text + ", " + clearanceText + "." + wakeText,
                    callsignSpoken + ", number " + noText + ", " + wind + "runway " + tsRunway.speak + ", " + clearanceText + "." + wakeText);
            }
            // The call and readback use the clearance text as returned, but the info box
            // capitalises its first letter.
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", StringUtilities.CapitalizeFirstInSentence(clearanceText));
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            // Pilot readback
            pilotComm = script.NewPilotCommunication();
            if (position <= 1)
            {
                // Without a sequence number the readback begins with the clearance text itself;
                // otherwise it begins 'Number <n>,'.
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    "Readback",
                    true,
                    clearanceText + " runway " + tsRunway.text + ", " + callsignText + ".",
                    clearanceText + " runway " + tsRunway.speak + ", " + callsignSpoken + ".");
            }
            else
            {
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    "Readback",
                    true,
                    "Number " + noText + ", " + clearanceText + " runway " + tsRunway.text + ", " + callsignText + ".",
                    "Number " + noText + ", " + clearanceText + " runway " + tsRunway.speak + ", " + callsignSpoken + ".");
            }
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
