/*
 * Issues the US instruction to make a left or right 360 in the pattern, and has the pilot read it
 * back. The base class supplies the direction and traffic texts, and this override builds the
 * controller call, the info box entry and the readback check.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        public US_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, make {orbitDirection} three-sixty{trafficClause}.{reportTraffic}",
                $"{callsignSpoken}, make {orbitDirection} three sixty{trafficClause}.{reportTraffic}");
            // The info box shows the direction with "360", for example "left 360".
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Hold", $"{orbitDirection} 360");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{StringUtilities.CapitalizeFirstInSentence(orbitDirection)} three-sixty, {callsignText}.",
                $"{orbitDirection} three sixty, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword is the direction word itself, so the readback must name the same
            // direction that was given.
            evaluator.NewKeyword(orbitDirection, KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase($"make {orbitDirection} three-sixty", $"make {orbitDirection} three sixty");
        }
    }
}
