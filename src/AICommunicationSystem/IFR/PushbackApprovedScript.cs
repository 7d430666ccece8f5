/*
 * Approves an aircraft's pushback with wording chosen by the controller's region. It adds a
 * controller transmission and an info box entry, then a pilot acknowledgement phrased 'Pushing
 * back'. The player's reply is accepted whatever it says.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Approves an aircraft's pushback.
    /// </summary>
    public class PushbackApprovedScript : ScriptGenerator
    {
        private bool buildingUpPushback;

        public PushbackApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool buildingUpPushback) : base(targetAircraft, controllerAI, isProxy)
        {
            this.buildingUpPushback = buildingUpPushback;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            // FAA leaves the push to the pilot's discretion; ICAO approves it.
            string approval = ControllerAI.Region == Phraseology.FAA ? "push back at your discretion" : "pushback approved";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {approval}.", $"{callsignSpoken}, {approval}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Pushback", "Approved");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Pushing back, {callsignText}.", $"Pushing back, {callsignSpoken}.");
            // passOnAnyResponse is set on the reply's only evaluator, and no keyword is
            // registered, so the acknowledgement is not matched against any keyword.
            action.parseEntry.NewEvaluator().passOnAnyResponse = true;
            return script;
        }
    }
}
