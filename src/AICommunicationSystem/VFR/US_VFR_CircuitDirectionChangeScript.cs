namespace AICommunicationSystem.VFR
{
    public class US_VFR_CircuitDirectionChangeScript : ScriptGenerator
    {
        private readonly string newDirection;

        public US_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.newDirection = newDirection;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            string dir = StringUtilities.CapitalizeFirstInSentence(newDirection);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, make {newDirection} closed traffic, runway {tsRunway.text}.", $"{callsignSpoken}, make {newDirection} closed traffic, runway {tsRunway.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", newDirection);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, $"{dir} closed traffic, {callsignText}.", $"{dir} closed traffic, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(newDirection, KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("make " + newDirection + " traffic", "make " + newDirection + " traffic");
            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
