/*
 * Clears an arriving VFR aircraft for either a straight-in approach or a downwind join, chosen by
 * the assignedJoinType given at construction, and lets the pilot ask for the other one instead.
 * GenerateScript records the runway, registers the aircraft in the circuit queue and hands off to
 * one of two builders. Each builder adds the ATC clearance, a readback action with keyword checks,
 * and a second pilot action requesting the alternative join. The script then ends with an
 * evaluator communication that pushes AU_VFR_JoinTypeResultEvaluatorScript with the same assigned
 * type, and OnScriptComplete sets the flags matching that type.
 */
using UnityEngine;
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator
    {
        /// <summary>
        /// Fixed at construction. It selects the builder, is handed to the result evaluator and
        /// picks the state change on completion, so all three agree.
        /// </summary>
        private readonly VFRJoinType assignedJoinType;
        /// <summary>
        /// Set in GenerateScript before either builder runs. BuildDownwindClearance reads it, so
        /// calling that builder earlier would resolve the join direction with a null runway.
        /// </summary>
        private string storedRunwayId;

        public AU_VFR_JoinClearanceWithAlternativesScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, VFRJoinType assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new(OnScriptComplete);

            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            storedRunwayId = runwayId;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            Airport currentAirport = TargetAircraft.ReturnClosestAirport();

            // The runway-info flag is set only once a runway is actually assigned; an empty
            // assignedRunway leaves it unchanged.
            if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo && !string.IsNullOrEmpty(runwayId))
            {
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            }

            // Registration precedes the lookup so the aircraft has a queue position. A position
            // above 1 yields ', number ' plus its word form, which both builders append to the ATC
            // call.
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            int position = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            string trafficInfo = position > 1 ? ", number " + StringUtilities.NumberToWords(position) : "";

            // Any join type other than StraightIn, Downwind included, gets the downwind clearance.
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                BuildStraightInClearance(script, commonData, currentAirport, tsRunway, trafficInfo);
            }
            else
            {
                BuildDownwindClearance(script, commonData, currentAirport, tsRunway, trafficInfo);
            }

            // Added last, after the clearance and pilot communications. The pushed evaluator
            // compares the pilot's words with assignedJoinType.
            EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
            evaluatorCommunication.pushScriptOnStart = new AU_VFR_JoinTypeResultEvaluatorScript(
                TargetAircraft,
                ControllerAI,
                IsProxy,
                assignedJoinType);

            return script;
        }

        private void BuildDownwindClearance(Script script, CommonData commonData, Airport currentAirport,
            TextSpeakPhrase tsRunway, string trafficInfo)
        {
            // The join direction comes from the resolver in VFR_RequestJoinScriptBase, using the
            // runway stored in GenerateScript.
            string joinDirection = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId);
            string qnhValue = currentAirport.llmMetarData.QNH?.ToString();
            string qnhText = !string.IsNullOrEmpty(qnhValue) ? $", QNH {qnhValue}" : "";
            string qnhSpokenText = !string.IsNullOrEmpty(qnhValue) ? $", Q N H {qnhValue}" : "";
            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $", {wind}";
            // Every '000' in the wind text is rewritten to '360'. An absent wind stays empty and
            // adds nothing to the call.
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            atcComm = script.NewAtcCommunication();
            // Same wording as the plain join clearance: text carries altitude digits with 'FT',
            // speech carries the altitude in words.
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
            // Three readback checks (runway, circuit altitude as a numeric match, and join
            // direction), each with an ATC phrase asking to confirm that element.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(string.Format("{0}", currentAirport.vfrCircuitAlt), KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(string.Format("not above {0} feet", currentAirport.vfrCircuitAlt), "not above " + StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) + " feet");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(joinDirection ?? "", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(joinDirection + " downwind", joinDirection + " downwind");

            // A second action on the same pilot communication, so the pilot may ask for
            // straight-in instead of reading back. Its transcription is cached, and its keyword
            // 'straight' is the same word the result evaluator searches for before pushing a
            // straight-in clearance.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
                "Request straight-in approach, " + callsignText + ".",
                "Request straight-in approach, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword("straight", KeywordParseRule.Exact);
        }

        private void BuildStraightInClearance(Script script, CommonData commonData, Airport currentAirport,
            TextSpeakPhrase tsRunway, string trafficInfo)
        {
            // No join direction or altitude limit applies here. The ATC call has two accepted
            // phrasings, 'make' and 'cleared' straight-in, both ending with 'report final'.
            string qnhValue = currentAirport.llmMetarData.QNH?.ToString();
            string qnhText = !string.IsNullOrEmpty(qnhValue) ? $", QNH {qnhValue}" : "";
            string qnhSpokenText = !string.IsNullOrEmpty(qnhValue) ? $", Q N H {qnhValue}" : "";
            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $", {wind}";
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", make straight-in approach, runway " + tsRunway.text + wind + qnhText + trafficInfo + ", report final.",
                callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak + wind + qnhSpokenText + trafficInfo + ", report final.");
            atcComm.transmission.NewPhrase(
                callsignText + ", cleared straight-in approach, runway " + tsRunway.text + wind + qnhText + trafficInfo + ", report final.",
                callsignSpoken + ", cleared straight-in approach, runway " + tsRunway.speak + wind + qnhSpokenText + trafficInfo + ", report final.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
            // The QNH info box item appears only when QNH is known.
            if (!string.IsNullOrEmpty(qnhValue))
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhValue);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Straight-in approach, runway " + tsRunway.text + qnhText + ", wilco, " + callsignText + ".",
                "Straight-in approach, runway " + tsRunway.speak + qnhSpokenText + ", wilco, " + callsignSpoken + ".");
            // Only the runway is checked in this readback.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("confirm straight-in runway " + tsRunway.text, "confirm straight-in runway " + tsRunway.speak);

            // Mirror of the straight-in request. The keyword 'downwind' is what the result
            // evaluator treats as a request to switch to a downwind join.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Join", true,
                "Request downwind join, " + callsignText + ".",
                "Request downwind join, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword("downwind", KeywordParseRule.Exact);
        }

        public override void OnScriptComplete()
        {
            // Straight-in marks intentions as reported and grants the VFR clearance without
            // activating the circuit. Every other type activates the circuit on the stored runway.
            // Both paths then refresh the controller's actions.
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            }
            else
            {
                TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId);
            }
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
