/*
 * Builds the controller's engine start approval and the pilot's acknowledgement. Under FAA
 * phraseology the approval reads "start at your discretion", and elsewhere "start up approved".
 * Any reply from the player completes the acknowledgement.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Approves an aircraft's engine start.
    /// </summary>
    public class StartupApprovedScript : ScriptGenerator
    {
        /// <summary>
        /// Stored by the constructor; it does not affect the phrases built here.
        /// </summary>
        private bool buildingUpPushback;

        public StartupApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool buildingUpPushback) : base(targetAircraft, controllerAI, isProxy)
        {
            this.buildingUpPushback = buildingUpPushback;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            // Only the FAA region gets the discretion wording; every other region gets "start up
            // approved".
            string approval = ControllerAI.Region == Phraseology.FAA ? "start at your discretion" : "start up approved";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {approval}.", $"{callsignSpoken}, {approval}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Startup", "Approved");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Starting up, {callsignText}.", $"Starting up, {callsignSpoken}.");
            // Any response passes, so no keyword has to be heard.
            action.parseEntry.NewEvaluator().passOnAnyResponse = true;
            return script;
        }
    }
}
