/*
 * UK delay advisory: the controller tells the aircraft to continue orbiting and to expect further
 * delay because of multiple traffic for the runway.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public UK_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildAdvisoryCommunication(Script script)
        {
            // The display and spoken forms differ only in the callsign.
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, continue orbiting, expect further delay, multiple traffic for the runway.",
                $"{callsignSpoken}, continue orbiting, expect further delay, multiple traffic for the runway.");

            // The pilot reads back "Roger", and the evaluator uses the Standalone rule with no
            // keywords.
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Roger, {callsignText}.", $"Roger, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
