/*
 * US base-turn call: the controller orders the turn now and inserts trafficClause, without asking
 * for a final report.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
    {
        public US_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildBaseTurnCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, turn base now{trafficClause}.",
                $"{callsignSpoken}, turn base now{trafficClause}.");

            // The readback is "Turning base" with no "wilco", checked by a Standalone evaluator
            // with no keywords.
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Turning base, {callsignText}.", $"Turning base, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
