/*
 * Turns away a join request. The controller, naming its unit, tells the aircraft it is too far out
 * and must call again within fifty miles, and the pilot reads back "Wilco, <callsign>."
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// A join request from beyond the tower's range: call again when closer.
    /// </summary>
    public class VFR_RequestJoinRejectionScript : ScriptGenerator
    {
        public VFR_RequestJoinRejectionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {ControllerAI.CommDetails.commName}, you are too far out, call again within fifty miles.",
                $"{callsignSpoken}, {ControllerAI.CommDetails.commName}, you are too far out, call again within fifty miles.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Wilco, {callsignText}.", $"Wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            return script;
        }
    }
}
