/*
 * The Australian "turn base now, report final" instruction, with an optional traffic clause from
 * the base class and a wilco readback.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
    {
        public AU_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildBaseTurnCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, turn base now{trafficClause}, report final.",
                $"{callsignSpoken}, turn base now{trafficClause}, report final.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Turning base, wilco, {callsignText}.", $"Turning base, wilco, {callsignSpoken}.");
            // The evaluator is Standalone with no keywords, so the readback words are not checked.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
