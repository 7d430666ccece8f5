/*
 * Builds the Australian go-around instruction, which sends the aircraft into a circuit in
 * circuitDirection and asks for a downwind report, along with a readback checked for "going
 * around". With circuitDirection "left", the controller says "..., go around, make left circuit,
 * report downwind." and the info box shows "left circuit".
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_GoAroundScript : VFR_GoAroundScriptBase
    {
        public AU_VFR_GoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, circuitDirection, trafficInfo)
        {
        }

        protected override void BuildGoAroundCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, go around{trafficClause}, make {circuitDirection} circuit, report downwind.{reportTraffic}",
                $"{callsignSpoken}, go around{trafficClause}, make {circuitDirection} circuit, report downwind.{reportTraffic}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around", circuitDirection + " circuit");
            // The go-around info box item is marked non-additive, as the breakout and landing
            // clearance items are. The extend-downwind and orbit scripts leave this flag as it is.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Going around, {circuitDirection} circuit, {callsignText}.", $"Going around, {circuitDirection} circuit, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword uses the pilot's wording, "going around", while the ATC response phrase
            // uses the controller's wording, "go around".
            evaluator.NewKeyword("going around", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("go around", "go around");
        }
    }
}
