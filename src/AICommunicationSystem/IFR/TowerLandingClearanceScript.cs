/*
 * Builds the tower's landing clearance for the aircraft's assigned runway, with the surface wind
 * put before the runway when one is known. The pilot reads back the clearance, and the readback is
 * checked for the runway.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The tower's landing clearance for an IFR arrival checking in on final.
    /// </summary>
    public class TowerLandingClearanceScript : ScriptGenerator
    {
        public TowerLandingClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            // An empty or null wind is dropped. Otherwise a wind string W becomes "surface W, "
            // placed before "runway", so the clearance reads "callsign, surface W, runway ...,
            // cleared to land".
            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, ControllerAI.CommonData);
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $"surface {wind}, ";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {wind}runway {tsRunway.text}, cleared to land.", $"{callsignSpoken}, {wind}runway {tsRunway.speak}, cleared to land.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared to Land", tsRunway.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.readback, true);
            action.transmission.NewPhrase($"Cleared to land runway {tsRunway.text}, {callsignText}.", $"Cleared to land runway {tsRunway.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            // Unlike the crossing script, the keyword here is the runway's text form, not its
            // spoken form; a null text becomes an empty keyword.
            evaluator.NewKeyword(tsRunway.text ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase($"cleared to land runway {tsRunway.text}", $"cleared to land runway {tsRunway.speak}");
            return script;
        }
    }
}
