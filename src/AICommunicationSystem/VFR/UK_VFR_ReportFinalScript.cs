/*
 * Builds this region's landing or low-approach clearance for a VFR aircraft reporting final, as
 * the override of VFR_ReportFinalScriptBase's communication hook. It combines the aircraft's
 * stored clearance text and landing intention, the airport wind, the circuit queue position and
 * any runway wake into one ATC call and a matching readback. When the join direction was flipped
 * and the aircraft is not landing to a full stop, it also instructs, and checks, the direction of
 * the next circuit.
 */
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportFinalScript : VFR_ReportFinalScriptBase
    {
        public UK_VFR_ReportFinalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck = false, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildReportFinalCommunication(Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            // The clearance wording is taken as stored on the aircraft flags, not derived from the
            // landing intention.
            string clearanceText = asf.vfrLandingClearanceText;
            bool isLowApproach = asf.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.LowApproach;
            bool isFullStop = asf.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.FullStopLanding;

            // Only a low approach asks the pilot to report going around.
            string goAroundText = isLowApproach ? ", report going around" : "";
            string handCircuitText = "";
            // A flipped join direction adds the circuit instruction unless the intention is a
            // full-stop landing. With circuit direction 'left', the call gains ', after
            // <clearance>, enter left hand circuit'.
            if (asf.joinDirectionFlipped && !isFullStop)
            {
                string circDir = ControllerAI.Airport.GetCircuitDirection(runwayId);
                handCircuitText = $", after {clearanceText}, enter {circDir} hand circuit";
            }

            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // Wind here is prefixed 'surface' and followed by ', ' so it sits before 'runway'. An
            // empty wind leaves the call going straight to the runway.
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $"surface {wind}, ";
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            // The number is omitted for positions 1 or below. Position 2 inserts ', number ' plus
            // the word form of 2 after the callsign in the call, and 'Number …' at the start of
            // the readback.
            int position = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            string noText = StringUtilities.NumberToWords(position);

            string wakeText = "";
            // Wake caution is checked only at the player's airport. It is added only when the last
            // wake on the runway compares greater than this aircraft's own wake type.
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
                // The controller uses the full callsign forms, while the readback ends with the
                // normal callsign.
                atcComm.transmission.NewPhrase(
                    callsignTextFull + ", " + wind + "runway " + tsRunway.text + ", cleared " + clearanceText + handCircuitText + goAroundText + "." + wakeText,
                    callsignSpokenFull + ", " + wind + "runway " + tsRunway.speak + ", cleared " + clearanceText + handCircuitText + goAroundText + "." + wakeText);
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignTextFull + ", number " + noText + ", " + wind + "runway " + tsRunway.text + ", cleared " + clearanceText + handCircuitText + goAroundText + "." + wakeText,
                    callsignSpokenFull + ", number " + noText + ", " + wind + "runway " + tsRunway.speak + ", cleared " + clearanceText + handCircuitText + goAroundText + "." + wakeText);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", "Cleared " + clearanceText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            // Pilot readback
            pilotComm = script.NewPilotCommunication();
            if (position <= 1)
            {
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    "Readback",
                    true,
                    "Cleared " + clearanceText + handCircuitText + goAroundText + ", runway " + tsRunway.text + ", " + callsignText + ".",
                    "Cleared " + clearanceText + handCircuitText + goAroundText + ", runway " + tsRunway.speak + ", " + callsignSpoken + ".");
            }
            else
            {
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    "Readback",
                    true,
                    "Number " + noText + ", cleared " + clearanceText + handCircuitText + goAroundText + ", runway " + tsRunway.text + ", " + callsignText + ".",
                    "Number " + noText + ", cleared " + clearanceText + handCircuitText + goAroundText + ", runway " + tsRunway.speak + ", " + callsignSpoken + ".");
            }
            // The standalone evaluator has no keywords. The extra evaluator below is added only
            // when a hand circuit was instructed.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            if (!string.IsNullOrEmpty(handCircuitText))
            {
                // The direction is read again from the airport, not parsed out of handCircuitText,
                // and the readback must contain it exactly.
                string dir = ControllerAI.Airport.GetCircuitDirection(runwayId);
                ParseEvaluator handCircuitEvaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                handCircuitEvaluator.NewKeyword(dir, KeywordParseRule.Exact);
                handCircuitEvaluator.atcResponse.NewPhrase("confirm " + dir + " hand circuit after " + clearanceText,
                    "confirm " + dir + " hand circuit after " + clearanceText);
            }
        }
    }
}
