/*
 * Builds the tower's downwind-join clearance for a VFR aircraft and the readback the pilot must
 * give. GenerateScript registers the aircraft in the airport's circuit queue. It then builds the
 * ATC call and three readback checks, for runway, altitude and join direction, and stores the
 * runway. OnScriptComplete, passed to the Script as its completion callback, later marks the
 * circuit active on that stored runway and asks the controller to refresh its actions.
 */
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_JoinClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Runway captured at generation, so completion acts on the runway that was cleared rather
        /// than re-reading assignedRunway later.
        /// </summary>
        private string storedRunwayId;

        public AU_VFR_JoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new(OnScriptComplete);

            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            storedRunwayId = runwayId;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();

            // Registration comes before the queue lookup so the position is read for an aircraft
            // already in the circuit queue. Only a position above 1 adds traffic info: position 3
            // appends ', number ' plus the word form of 3, while 1 or lower adds nothing.
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            int position = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            string trafficInfo = position > 1 ? ", number " + StringUtilities.NumberToWords(position) : "";

            string joinDirection = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, runwayId);
            // A null QNH gives a null string, so both QNH fragments stay empty and the setting is
            // left out of the call. The spoken form spells the letters as 'Q N H'.
            string qnhValue = currentAirport.llmMetarData.QNH?.ToString();
            string qnhText = !string.IsNullOrEmpty(qnhValue) ? $", QNH {qnhValue}" : "";
            string qnhSpokenText = !string.IsNullOrEmpty(qnhValue) ? $", Q N H {qnhValue}" : "";
            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // The wind gets a leading ', ' only when present. Every '000' in it becomes '360', so
            // a wind from 000 is read as 360.
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $", {wind}";
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            atcComm = script.NewAtcCommunication();
            // Text and speech are built separately: text uses the runway text form and altitude
            // digits with 'FT', speech uses the runway spoken form and the altitude in words.
            atcComm.transmission.NewPhrase(
                string.Format("{0}, join {1} downwind, runway {2}{3}, not above altitude {4}FT{5}{6}, report downwind.",
                    callsignText, joinDirection, tsRunway.text, wind,
                    currentAirport.vfrCircuitAlt, qnhText, trafficInfo),
                callsignSpoken + ", join " + joinDirection + " downwind, runway " + tsRunway.speak + wind +
                    ", not above altitude " + StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) +
                    " feet" + qnhSpokenText + trafficInfo + ", report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", joinDirection + " circuit");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", string.Format("Not above<br>{0} ft", currentAirport.vfrCircuitAlt));
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                string.Format("Join {0} downwind, runway {1}, not above altitude {2}FT{3}, wilco, {4}.",
                    joinDirection, tsRunway.text, currentAirport.vfrCircuitAlt, qnhText, callsignText),
                "Join " + joinDirection + " downwind, runway " + tsRunway.speak + ", not above altitude " +
                    StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) + " feet" + qnhSpokenText + ", wilco, " + callsignSpoken + ".");
            // One evaluator per readback element. Each keyword is the value the pilot must say,
            // and the attached ATC response asks to confirm that element. The ?? guards keep a
            // null runway speech form or join direction out of NewKeyword.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(string.Format("{0}", currentAirport.vfrCircuitAlt), KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(string.Format("not above {0} feet", currentAirport.vfrCircuitAlt), "not above " + StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) + " feet");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(joinDirection ?? "", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(joinDirection + " downwind", joinDirection + " downwind");

            return script;
        }

        public override void OnScriptComplete()
        {
            // Uses the stored runway, then refreshes the controller's available actions for this
            // aircraft.
            TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
