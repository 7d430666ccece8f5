/*
 * Australian reply to a traffic-in-sight report: the controller answers "roger, report final" and
 * the pilot reads back "Wilco". The readback evaluator has the Standalone rule and no keywords.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_TrafficInSightScript : VFR_TrafficInSightScriptBase
    {
        public AU_VFR_TrafficInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildTrafficInSightCommunication(Script script)
        {
            // A local copy of the controller's CommonData; it hides the inherited commonData field
            // for the rest of this method.
            CommonData commonData = ControllerAI.CommonData;
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, report final.", $"{callsignSpoken}, roger, report final.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Wilco, {callsignText}.", $"Wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }
    }
}
