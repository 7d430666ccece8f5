/*
 * UK circuit breakout: the aircraft is told to break off the circuit, turn in breakoutDirection,
 * rejoin downwind and report downwind. The readback is checked for the direction word. With
 * breakoutDirection "right", the info box shows "Turn right" and the ATC response phrase is "turn
 * right".
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
    {
        public UK_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy, breakoutDirection)
        {
        }

        protected override void BuildBreakoutCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, break off the circuit, turn {breakoutDirection}, rejoin downwind, report downwind.",
                $"{callsignSpoken}, break off the circuit, turn {breakoutDirection}, rejoin downwind, report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Breakout", "Turn " + breakoutDirection);
            // The breakout item is marked non-additive, the same as the go-around and landing
            // clearance items.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Break off, turn {breakoutDirection}, wilco, {callsignText}.", $"Break off, turn {breakoutDirection}, wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The bare direction is the only Exact keyword, under the Join rule. The expected
            // readback also contains "wilco", answering the downwind report request.
            evaluator.NewKeyword(breakoutDirection, KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("turn " + breakoutDirection, "turn " + breakoutDirection);
        }
    }
}
