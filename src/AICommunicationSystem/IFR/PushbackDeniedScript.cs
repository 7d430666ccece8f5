/*
 * Builds the exchange in which the controller tells an aircraft to hold instead of pushing back,
 * and the pilot acknowledges. GenerateScript makes one controller transmission and one pilot
 * acknowledgement. If a blocking aircraft was given, the transmission and the info box name it and
 * say what it is doing. Without one, the aircraft is only told to expect pushback shortly.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Holds an aircraft's pushback, naming the traffic in the way.
    /// </summary>
    public class PushbackDeniedScript : ScriptGenerator
    {
        /// <summary>
        /// Aircraft named as the reason for the hold; when null, a generic hold is issued instead.
        /// </summary>
        private Aircraft blocker;
        private bool buildingUpPushback;

        public PushbackDeniedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft blocker, bool buildingUpPushback) : base(targetAircraft, controllerAI, isProxy)
        {
            this.blocker = blocker;
            this.buildingUpPushback = buildingUpPushback;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();

            if (blocker != null)
            {
                AircraftStateFlags flags = blocker.AircraftStateFlags;
                // Taxi instructions are checked first, then the landing phase, so the result is
                // "taxiing" whenever hasTaxiInstructions is set. Landing phase alone gives
                // "taxiing in", and neither gives "pushing back".
                string movement = flags.hasTaxiInstructions ? "taxiing" : flags.isLandingPhase ? "taxiing in" : "pushing back";
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, hold position, {blocker.AircraftData.CallsignText} {movement} behind you, expect pushback shortly.",
                    $"{callsignSpoken}, hold position, {blocker.AircraftData.CallsignSpoken} {movement} behind you, expect pushback shortly.");
                // The info box shows the blocker's callsign rather than the reason for the hold.
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", blocker.AircraftData.CallsignText);
            }
            else
            {
                atcComm.transmission.NewPhrase($"{callsignText}, hold position, expect pushback shortly.", $"{callsignSpoken}, hold position, expect pushback shortly.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "Pushback");
            }

            pilotComm = script.NewPilotCommunication();
            // The pilot's part is an acknowledgement, not a readback of the instruction.
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Holding position, {callsignText}.", $"Holding position, {callsignSpoken}.");
            // Any reply from the player completes the acknowledgement, so there are no keywords to
            // match.
            action.parseEntry.NewEvaluator().passOnAnyResponse = true;
            return script;
        }
    }
}
