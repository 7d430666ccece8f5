/*
 * Builds the Australian orbit instruction for one hand orbit in orbitDirection, with traffic
 * wording inserted, and evaluates the pilot's readback on the direction word. With orbitDirection
 * "left", the transmission reads "..., make one left hand orbit." followed by reportTraffic, and
 * the info box shows "One left orbit".
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        public AU_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, make one {orbitDirection} hand orbit{trafficClause}.{reportTraffic}",
                $"{callsignSpoken}, make one {orbitDirection} hand orbit{trafficClause}.{reportTraffic}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Hold", $"One {orbitDirection} orbit");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"One {orbitDirection} hand orbit, {callsignText}.",
                $"One {orbitDirection} hand orbit, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The bare direction string is the only keyword, registered with the Exact rule. The
            // ATC response repeats the full "one ... hand orbit" phrase instead.
            evaluator.NewKeyword(orbitDirection, KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase($"one {orbitDirection} hand orbit", $"one {orbitDirection} hand orbit");
        }
    }
}
