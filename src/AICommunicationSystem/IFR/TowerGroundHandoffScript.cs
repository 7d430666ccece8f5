/*
 * Builds the tower's handoff of an aircraft to ground: the controller gives the ground frequency,
 * and the pilot's readback must contain it. The frequency is looked up for this airport, the
 * region and the assigned runway. It is kept in a field so that OnScriptComplete, after the
 * readback, tries to tune the aircraft's radio to it.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands a landed aircraft over to ground.
    /// </summary>
    public class TowerGroundHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Set by GenerateScript and read by OnScriptComplete, so GenerateScript must run first.
        /// </summary>
        private TextSpeakPhrase groundComm;

        public TowerGroundHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            groundComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(ControllerAI.Airport.icaoId, Frequency.Ground, ControllerAI.Region,
                ControllerAI.CommonData, TargetAircraft.AircraftStateFlags.assignedRunway);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, contact ground {groundComm.text}.", $"{callsignSpoken}, contact ground {groundComm.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Ground Frequency", groundComm.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.handoff, true);
            action.transmission.NewPhrase($"Ground {groundComm.text}, {callsignText}.", $"Ground {groundComm.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            // The keyword uses the frequency's text form under the radio-exact rule; a null text
            // becomes an empty keyword.
            evaluator.NewKeyword(groundComm.text ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase($"ground {groundComm.text}", $"ground {groundComm.speak}");
            return script;
        }

        public override void OnScriptComplete()
        {
            // Uses the text form of the frequency that was read back.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, groundComm.text);
        }
    }
}
