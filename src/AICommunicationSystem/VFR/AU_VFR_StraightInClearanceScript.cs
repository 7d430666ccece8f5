/*
 * Builds the straight-in approach clearance and its readback for a VFR aircraft, as the override
 * of VFR_StraightInClearanceScriptBase's communication hook. It reads currentAirport, commonData,
 * tsRunway and trafficInfo from the base class, so these must be set before the hook runs. The
 * wording matches the straight-in branch of AU_VFR_JoinClearanceWithAlternativesScript, without
 * the request-downwind alternative.
 */
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_StraightInClearanceScript : VFR_StraightInClearanceScriptBase
    {
        public AU_VFR_StraightInClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildStraightInCommunication(Script script)
        {
            // A null QNH leaves both QNH fragments empty. The spoken form spells 'Q N H'.
            string qnhValue = currentAirport.llmMetarData.QNH?.ToString();
            string qnhText = !string.IsNullOrEmpty(qnhValue) ? $", QNH {qnhValue}" : "";
            string qnhSpokenText = !string.IsNullOrEmpty(qnhValue) ? $", Q N H {qnhValue}" : "";
            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $", {wind}";
            // Every '000' in the wind becomes '360'. An empty wind adds nothing.
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            atcComm = script.NewAtcCommunication();
            // Two accepted ATC phrasings, 'make' and 'cleared' straight-in. trafficInfo carries
            // any sequence number.
            atcComm.transmission.NewPhrase(
                callsignText + ", make straight-in approach, runway " + tsRunway.text + wind + qnhText + trafficInfo + ", report final.",
                callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak + wind + qnhSpokenText + trafficInfo + ", report final.");
            atcComm.transmission.NewPhrase(
                callsignText + ", cleared straight-in approach, runway " + tsRunway.text + wind + qnhText + trafficInfo + ", report final.",
                callsignSpoken + ", cleared straight-in approach, runway " + tsRunway.speak + wind + qnhSpokenText + trafficInfo + ", report final.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
            // The QNH info box item appears only when a QNH value exists.
            if (!string.IsNullOrEmpty(qnhValue))
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhValue);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Straight-in approach, runway " + tsRunway.text + qnhText + ", wilco, " + callsignText + ".",
                "Straight-in approach, runway " + tsRunway.speak + qnhSpokenText + ", wilco, " + callsignSpoken + ".");
            // The readback is checked for the runway only, and the response asks to confirm the
            // straight-in runway.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("confirm straight-in runway " + tsRunway.text, "confirm straight-in runway " + tsRunway.speak);
        }
    }
}
