/*
 * The Australian circuit breakout: leave the circuit, turn in the given direction, rejoin and
 * report downwind. It shows the turn in the info box and requires the direction in the pilot's
 * readback.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
    {
        public AU_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy, breakoutDirection)
        {
        }

        protected override void BuildBreakoutCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, leave the circuit, turn {breakoutDirection}, rejoin downwind, report downwind.",
                $"{callsignSpoken}, leave the circuit, turn {breakoutDirection}, rejoin downwind, report downwind.");
            // The info box row reads, for example, "Turn left" for a breakout direction of "left".
            atcComm.infoBoxItemData.NewInfoBoxItem("Breakout", "Turn " + breakoutDirection);
            // With additive false, this row does not accumulate with earlier info box data.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Turn {breakoutDirection}, rejoin downwind, {callsignText}.", $"Turn {breakoutDirection}, rejoin downwind, {callsignSpoken}.");
            // Unlike the other Australian scripts, this evaluator uses Join and has a keyword.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The readback must contain the breakout direction, matched exactly.
            evaluator.NewKeyword(breakoutDirection, KeywordParseRule.Exact);
            // The evaluator's ATC response restates the turn as "turn " plus the direction.
            evaluator.atcResponse.NewPhrase("turn " + breakoutDirection, "turn " + breakoutDirection);
        }
    }
}
