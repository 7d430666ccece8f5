/*
 * Issues the US instruction to extend downwind, telling the aircraft that the tower will call its
 * base, and has the pilot read it back. The base class supplies the callsign forms, traffic clause
 * and traffic-report suffix, and this override only builds the two communications.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ExtendDownwindScript : VFR_ExtendDownwindScriptBase
    {
        public US_VFR_ExtendDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildExtendDownwindCommunication(Script script)
        {
            // The written and spoken phrases differ only in the callsign form, so both carry the
            // same traffic clause and suffix.
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, extend downwind{trafficClause}, I will call your base.{reportTraffic}",
                $"{callsignSpoken}, extend downwind{trafficClause}, I will call your base.{reportTraffic}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Hold", "Extend downwind");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Extend downwind, wilco, {callsignText}.", $"Extend downwind, wilco, {callsignSpoken}.");
            action.cacheTranscription = true;
            // The readback passes only if it contains "extend"; otherwise the controller's
            // correction is "extend downwind".
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("extend", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("extend downwind", "extend downwind");
        }
    }
}
