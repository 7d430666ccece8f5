/*
 * Builds a stop instruction for an aircraft pushing back without a clearance, followed by a pilot
 * acknowledgement. The info box items are shown only in the player's exchanges. The
 * acknowledgement's evaluator passes on any response, so a spoken readback never brings a
 * correction.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Warns an aircraft moving off its stand without a clearance.
    /// </summary>
    public class AircraftPushbackWithoutPermissionScript : ScriptGenerator
    {
        public AircraftPushbackWithoutPermissionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, stop, you are not cleared to push back, hold position.",
                $"{callsignSpoken}, stop, you are not cleared to push back, hold position.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "No Pushback Clearance");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Holding position, {callsignText}.", $"Holding position, {callsignSpoken}.");
            // Passing on any response means no keyword has to match for the acknowledgement to
            // pass.
            action.parseEntry.NewEvaluator().passOnAnyResponse = true;
            return script;
        }
    }
}
