/*
 * US delay advisory: the controller tells the aircraft to keep doing its three-sixties and to
 * expect delay because the tower is busy with traffic. The pilot reads back "Roger", checked by a
 * keyword-free Standalone evaluator.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public US_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildAdvisoryCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            // The display form writes "three-sixties", while the spoken form drops the hyphen to
            // "three sixties".
            atcComm.transmission.NewPhrase(
                $"{callsignText}, continue your three-sixties, expect delay, we are busy with traffic.",
                $"{callsignSpoken}, continue your three sixties, expect delay, we are busy with traffic.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Roger, {callsignText}.", $"Roger, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
