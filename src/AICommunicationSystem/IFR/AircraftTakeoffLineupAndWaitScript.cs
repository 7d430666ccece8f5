/*
 * Builds a line-up-and-wait clearance, or enter-and-backtrack when the aircraft has a backtrack
 * instruction, followed by a readback that must contain the runway exactly. For a player call that
 * is not a command, an evaluator part goes first and pushes a callsign check. The same format
 * strings fill the text and spoken forms, so both always say the same instruction.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft to line up and wait, or to backtrack and line up.
    /// </summary>
    public class AircraftTakeoffLineupAndWaitScript : ScriptGenerator
    {
        private bool isCommand;

        public AircraftTakeoffLineupAndWaitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);

            if (TargetAircraft.IsPlayer && !isCommand)
            {
                // isCommand is set before this generator is handed on, so any later GenerateScript
                // call on it skips the callsign check.
                isCommand = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this,
                    new TextSpeakPhrase("Aircraft calling for departure, say callsign."));
            }

            // A backtrack instruction enters the runway and backtracks; otherwise line up and wait.
            bool backtrack = TargetAircraft.AircraftStateFlags.hasBacktrackInstruction;
            // The runway fills {0}; for example, "27" without a backtrack gives "runway 27, line
            // up and wait".
            string atcText = backtrack ? "enter and backtrack runway {0}, line up and wait" : "runway {0}, line up and wait";
            string pilotText = backtrack ? "Backtrack and line up runway {0}" : "Line up and wait runway {0}";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {string.Format(atcText, tsRunway.text)}.", $"{callsignSpoken}, {string.Format(atcText, tsRunway.speak)}.");
            atcComm.infoBoxItemData.NewInfoBoxItem(backtrack ? "Backtrack" : "Line Up and Wait", tsRunway.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.readback, true);
            action.transmission.NewPhrase($"{string.Format(pilotText, tsRunway.text)}, {callsignText}.", $"{string.Format(pilotText, tsRunway.speak)}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            // A null spoken runway becomes an empty keyword.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            // The correction is the instruction without a callsign, so it fits after the callsign
            // in a joined reply.
            evaluator.atcResponse.NewPhrase(string.Format(atcText, tsRunway.text), string.Format(atcText, tsRunway.speak));
            return script;
        }
    }
}
