/*
 * Words the US approval of a frequency change. The controller's call has two phrasings, which
 * differ only in the order of "frequency change approved" and "squawk VFR", and each ends with the
 * controller's signoff. The pilot's readback ends with a signoff for the pilot's own region and is
 * checked by an evaluator with no keywords.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US approval of a frequency change: as the Australian one, but the squawk is given as "VFR"
    /// and not checked in the readback.
    /// </summary>
    public class US_VFR_RequestFrequencyChangeScript : VFR_RequestFrequencyChangeScriptBase
    {
        public US_VFR_RequestFrequencyChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildFrequencyChangeCommunication(Script script, CommonData commonData)
        {
            // The two signoffs come from different regions, the controller's and the aircraft's,
            // so the pilot's ending can differ from the tower's.
            string towerSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData, true);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, true);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", frequency change approved, squawk VFR" + towerSignoff + ".",
                callsignSpoken + ", frequency change approved, squawk VFR" + towerSignoff + ".");
            // This second phrase is an alternative wording of the same clearance, and one readback
            // serves both.
            atcComm.transmission.NewPhrase(
                callsignText + ", squawk VFR, frequency change approved" + towerSignoff + ".",
                callsignSpoken + ", squawk VFR, frequency change approved" + towerSignoff + ".");
            // The info box is replaced without adding items, so it is left with none from this
            // call.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Frequency change approved, squawk VFR{pilotSignoff}, {callsignText}.",
                $"Frequency change approved, squawk VFR{pilotSignoff}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
