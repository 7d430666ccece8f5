/*
 * Builds the UK orbit instruction, which orders an orbit in orbitDirection and asks for a report
 * once the orbit is complete. With orbitDirection "left", the transmission reads "..., orbit left,
 * report complete." followed by reportTraffic, and the info box shows "Orbit left".
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        public UK_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, orbit {orbitDirection}{trafficClause}, report complete.{reportTraffic}",
                $"{callsignSpoken}, orbit {orbitDirection}{trafficClause}, report complete.{reportTraffic}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Hold", $"Orbit {orbitDirection}");

            pilotComm = script.NewPilotCommunication();
            // The readback "Orbit left, wilco" answers the report request.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Orbit {orbitDirection}, wilco, {callsignText}.",
                $"Orbit {orbitDirection}, wilco, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The evaluator's only Exact keyword is the direction word, and its ATC response is
            // "orbit left".
            evaluator.NewKeyword(orbitDirection, KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase($"orbit {orbitDirection}", $"orbit {orbitDirection}");
        }
    }
}
