/*
 * Tells a landed aircraft to vacate its assigned runway. The script is built by hand rather than
 * through NewInstruction: one ATC transmission, an info box row, and a pilot acknowledgement whose
 * evaluator has no keywords.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells a landed aircraft to vacate the runway.
    /// </summary>
    public class VacateRunwayScript : ScriptGenerator
    {
        public VacateRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // The completion callback is bound here, so the base OnScriptComplete runs when the
            // exchange ends.
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);

            // atcComm and pilotComm are the base class fields, so later base logic sees this
            // script's communications.
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, vacate runway {tsRunway.text} when able.", $"{callsignSpoken}, vacate runway {tsRunway.speak} when able.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Vacate Runway", tsRunway.text);

            pilotComm = script.NewPilotCommunication();
            // The acknowledgement uses the shared acknowledgeInstruction action name.
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Vacating, {callsignText}.", $"Vacating, {callsignSpoken}.");
            // The evaluator gets no keywords and sets passOnAnyResponse, so the readback content
            // is not checked.
            action.parseEntry.NewEvaluator().passOnAnyResponse = true;
            return script;
        }
    }
}
