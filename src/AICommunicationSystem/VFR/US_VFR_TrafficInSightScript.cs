/*
 * Gives the US wording for the controller's reply once traffic is reported in sight: "roger,
 * follow that traffic", followed by a pilot "Wilco" readback. The override only fills the
 * inherited atcComm, pilotComm, action and evaluator fields on the script it is given, adding the
 * controller call first and then the pilot readback.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_TrafficInSightScript : VFR_TrafficInSightScriptBase
    {
        public US_VFR_TrafficInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildTrafficInSightCommunication(Script script)
        {
            CommonData commonData = ControllerAI.CommonData;
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, follow that traffic.", $"{callsignSpoken}, roger, follow that traffic.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Wilco, {callsignText}.", $"Wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
