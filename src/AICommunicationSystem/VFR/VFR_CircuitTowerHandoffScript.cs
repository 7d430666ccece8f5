/*
 * Builds the handoff that sends a circuit aircraft to the tower frequency for its assigned runway.
 * It finds the tower frequency and facility name and words the ATC instruction by the controller's
 * VFR region. It accepts either a downwind readback or a wilco readback, keyed on an exact match
 * of the tower frequency. The frequency is kept in a field so completion can auto-tune the
 * aircraft's radio to it, which needs GenerateScript to have run first.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class VFR_CircuitTowerHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Tower frequency in text and spoken form, set in GenerateScript and read in
        /// OnScriptComplete.
        /// </summary>
        private TextSpeakPhrase towerComm;

        public VFR_CircuitTowerHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            var commonData = ControllerAI.CommonData;
            string rwyId = TargetAircraft.AircraftStateFlags.assignedRunway;
            var airport = ControllerAI.Airport;

            towerComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId, Frequency.Tower, ControllerAI.Region, commonData, rwyId, false);

            var towerCd = airport.ReturnCommDetailsByFrequency(Frequency.Tower, rwyId);
            // The facility name comes from the tower comm details for the same runway, so the
            // named facility matches the frequency given.
            string twName = WordConverter.ConvertFrequencyName(towerCd.commName, airport, towerCd, airport.region, false);

            var runwayTextSpeak = ScriptCommon.ReturnTextSpeakRunway(rwyId, ControllerAI.Region);
            // The controller's signoff uses the controller's region and the pilot's uses the
            // aircraft's own region, so the two sides can sign off differently.
            string signoff       = ScriptCommon.Signoff(ControllerAI.Region, commonData, false);
            string pilotSignoff  = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);

            atcComm = script.NewAtcCommunication(false);
            // AU asks for a downwind report with "on" before the frequency. US asks for a
            // pattern-entry report with no "on". Every other region asks for a downwind report on
            // the frequency without naming the facility.
            switch (ControllerAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.AU:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, contact {twName} on {towerComm.text}, report downwind runway {runwayTextSpeak.text}{signoff}.",
                        $"{callsignSpoken}, contact {twName} on {towerComm.speak}, report downwind runway {runwayTextSpeak.speak}{signoff}.");
                    break;
                case ControllerAI.AIRegion.US:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, contact {twName} {towerComm.text}, report entering pattern for runway {runwayTextSpeak.text}{signoff}.",
                        $"{callsignSpoken}, contact {twName} {towerComm.speak}, report entering pattern for runway {runwayTextSpeak.speak}{signoff}.");
                    break;
                default:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, report downwind runway {runwayTextSpeak.text} on {towerComm.text}{signoff}.",
                        $"{callsignSpoken}, report downwind runway {runwayTextSpeak.speak} on {towerComm.speak}{signoff}.");
                    break;
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", towerComm.text);

            pilotComm = script.NewPilotCommunication(false);
            // The action carries no text of its own; its two accepted readbacks are added as
            // phrases below.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase(
                $"Downwind runway {runwayTextSpeak.text} on {towerComm.text}, {callsignText}{pilotSignoff}.",
                $"Downwind runway {runwayTextSpeak.speak} on {towerComm.speak}, {callsignSpoken}{pilotSignoff}.");
            action.transmission.NewPhrase(
                $"Wilco, {towerComm.text}, {callsignText}{pilotSignoff}.",
                $"Wilco, {towerComm.speak}, {callsignSpoken}{pilotSignoff}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword is the tower frequency text, matched by the exact radio rule; a null
            // frequency text becomes an empty keyword.
            evaluator.NewKeyword(towerComm.text ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase($"tower on {towerComm.text}", $"tower on {towerComm.speak}");

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryAutoTuneRadio(TargetAircraft, towerComm.text);
        }
    }
}
