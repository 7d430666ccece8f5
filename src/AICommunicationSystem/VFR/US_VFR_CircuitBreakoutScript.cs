/*
 * US pattern breakout: the aircraft is told to break out of the pattern, turn in
 * breakoutDirection, re-enter downwind and report downwind. The readback is checked for the
 * direction word. With breakoutDirection "left", the info box shows "Turn left" and the ATC
 * response phrase is "turn left".
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
    {
        public US_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy, breakoutDirection)
        {
        }

        protected override void BuildBreakoutCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, break out of the pattern, turn {breakoutDirection}, re-enter downwind, report downwind.",
                $"{callsignSpoken}, break out of the pattern, turn {breakoutDirection}, re-enter downwind, report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Breakout", "Turn " + breakoutDirection);
            // The breakout item is marked non-additive.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The expected readback, "Turn left, re-enter downwind", carries no "wilco", unlike
            // the UK breakout readback.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Turn {breakoutDirection}, re-enter downwind, {callsignText}.", $"Turn {breakoutDirection}, re-enter downwind, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The bare direction is the only Exact keyword, evaluated under the Join rule.
            evaluator.NewKeyword(breakoutDirection, KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("turn " + breakoutDirection, "turn " + breakoutDirection);
        }
    }
}
