/*
 * Builds a hold-short instruction for the assigned runway, followed by a readback that must
 * contain the runway exactly. For a player call that is not a command, an evaluator part goes
 * first and pushes a callsign check that carries this generator.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft at the runway to hold short, with its place in the queue.
    /// </summary>
    public class AircraftTakeoffHoldPositionScript : ScriptGenerator
    {
        private Aircraft occupyingAircraft;
        private int queuePosition;
        private bool isCommand;

        public AircraftTakeoffHoldPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft occupyingAircraft, int queuePosition, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.occupyingAircraft = occupyingAircraft;
            this.queuePosition = queuePosition;
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);

            // isCommand is set before this generator is handed on, so any later GenerateScript
            // call on it skips the callsign check.
            if (TargetAircraft.IsPlayer && !isCommand)
            {
                isCommand = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this,
                    new TextSpeakPhrase("Aircraft calling for departure, say callsign."));
            }

            // The reason: the place in the queue, else the traffic on the runway.
            string reason = queuePosition > 1 ? $", number {queuePosition} for departure"
                : occupyingAircraft != null ? occupyingAircraft.AircraftStateFlags.isLandingPhase ? ", landing traffic" : ", departing traffic"
                : string.Empty;
            string holdText = ControllerAI.Region == Phraseology.FAA ? "hold short runway" : "hold at holding point runway";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {holdText} {tsRunway.text}{reason}.", $"{callsignSpoken}, {holdText} {tsRunway.speak}{reason}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Short", tsRunway.text);
            // The departure sequence item appears only when the aircraft is not first in line.
            if (queuePosition > 1)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Departure Sequence", queuePosition.ToString());
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.readback, true);
            action.transmission.NewPhrase($"Holding short runway {tsRunway.text}, {callsignText}.", $"Holding short runway {tsRunway.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            // A null spoken runway becomes an empty keyword, so the keyword is never null.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            // The correction repeats the hold instruction without the callsign; a joined
            // correction gets the callsign from the communicator.
            evaluator.atcResponse.NewPhrase($"{holdText} {tsRunway.text}", $"{holdText} {tsRunway.speak}");
            return script;
        }
    }
}
