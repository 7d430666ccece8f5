/*
 * The Australian wording of the busy-airport advisory: continue orbit and expect delay. It is
 * built into the script the base class provides, with a plain "Roger" readback.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public AU_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildAdvisoryCommunication(Script script)
        {
            // This fills the base class's atcComm, pilotComm, action and evaluator fields in that
            // order.
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, continue orbit, expect delay, traffic is heavy.",
                $"{callsignSpoken}, continue orbit, expect delay, traffic is heavy.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Roger, {callsignText}.", $"Roger, {callsignSpoken}.");
            // The evaluator is required, uses Standalone and gets no keywords, so the readback
            // words are not checked.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
