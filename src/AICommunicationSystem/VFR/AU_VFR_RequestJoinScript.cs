/*
 * Supplies this region's wording for a VFR aircraft's inbound join request by overriding the hooks
 * of VFR_RequestJoinScriptBase. The overrides give the callsign query, the controller's first
 * reply inviting the pilot's message, and the pilot's position report. They also add the follow-up
 * that pushes AU_VFR_JoinClearanceWithAlternativesScript with the join type judged best.
 */
using UnityEngine;
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_RequestJoinScript : VFR_RequestJoinScriptBase
    {
        public AU_VFR_RequestJoinScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildInitialATCCommunication(Script script)
        {
            string greeting = ScriptCommon.Greeting(ControllerAI.CommonData);
            // A non-empty greeting becomes a trimmed fragment with a leading space. Greeting 'good
            // morning' yields 'callsign, good morning <commName>', while an empty greeting yields
            // 'callsign, <commName>'.
            string greetingText = !string.IsNullOrEmpty(greeting) ? $" {greeting.Trim()}" : "";
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            string runwayTextPart = "";
            string runwaySpokenPart = "";
            // The runway fragment and the runway-info flag are set only when a runway is assigned,
            // so an unassigned aircraft hears no runway.
            if (!string.IsNullOrEmpty(runwayId))
            {
                TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
                runwayTextPart = $", runway {tsRunway.text} in use";
                runwaySpokenPart = $", runway {tsRunway.speak} in use";
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            }
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + "," + greetingText + " " + ControllerAI.CommDetails.commName + runwayTextPart + ", pass your message.",
                callsignSpoken + "," + greetingText + " " + ControllerAI.CommDetails.commName + runwaySpokenPart + ", pass your message.");
        }

        protected override void BuildPilotPositionReport(Script script, CommonData commonData, Airport currentAirport, int distanceMiles, string direction, int altitude)
        {
            string qnhValue = currentAirport.llmMetarData.QNH?.ToString();
            string qnhText = !string.IsNullOrEmpty(qnhValue) ? $", QNH {qnhValue}" : "";
            string qnhSpokenText = !string.IsNullOrEmpty(qnhValue) ? $", Q N H {qnhValue}" : "";

            string airframeName = TargetAircraft.AircraftData.AirframeName;
            string icaoType = TargetAircraft.AircraftData.IcaoType;
            // The spoken type is the ICAO code read through the registration speller. When
            // IcaoType is empty, the airframe name is spoken instead.
            string icaoSpoken = !string.IsNullOrEmpty(icaoType)
                ? StringUtilities.ParseRegistrationToSpoken(icaoType).Trim()
                : airframeName;

            pilotComm = script.NewPilotCommunication();
            // Created with empty text and then given two accepted phrasings below, one naming the
            // airframe and one the ICAO type. The transcription is cached.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, "", "");
            action.cacheTranscription = true;
            action.transmission.NewPhrase(
                string.Format("{0}, {1} miles to the {2} of {3}, altitude {4}FT{5}, inbound, {6}.",
                    airframeName, distanceMiles, direction, currentAirport.name, altitude, qnhText, callsignText),
                airframeName + ", " + StringUtilities.NumberToWords(distanceMiles) + " miles to the " + direction +
                    " of " + currentAirport.name + ", altitude " + StringUtilities.NumberToWords(altitude) +
                    " feet" + qnhSpokenText + ", inbound, " + callsignSpoken + ".");
            action.transmission.NewPhrase(
                string.Format("{0}, {1} miles to the {2} of {3}, altitude {4}FT{5}, inbound, {6}.",
                    icaoType, distanceMiles, direction, currentAirport.name, altitude, qnhText, callsignText),
                icaoSpoken + ", " + StringUtilities.NumberToWords(distanceMiles) + " miles to the " + direction +
                    " of " + currentAirport.name + ", altitude " + StringUtilities.NumberToWords(altitude) +
                    " feet" + qnhSpokenText + ", inbound, " + callsignSpoken + ".");
            // A standalone evaluator without keywords is attached to the report.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override void BuildAfterPositionReport(Script script, CommonData commonData)
        {
            EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication();
            Airport closestAirport = TargetAircraft.ReturnClosestAirport();

            // The join type is chosen here, once, and carried into the clearance script, which
            // hands the same value on to the result evaluator.
            VFRJoinType assignedJoinType = VFR_RequestJoinScriptBase.DetermineBestJoinType(TargetAircraft, closestAirport, ControllerAI);
            evaluatorCommunication.pushScriptOnStart = new AU_VFR_JoinClearanceWithAlternativesScript(
                TargetAircraft,
                ControllerAI,
                IsProxy,
                assignedJoinType);
        }
    }
}
