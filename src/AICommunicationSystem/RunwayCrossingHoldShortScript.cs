/*
 * Builds a two-step script in which the controller tells the target aircraft to hold short of a
 * runway and the aircraft reads the instruction back. When an occupying aircraft is supplied, the
 * instruction and the info box name it as arriving or departing traffic. Without one, the
 * controller transmission gets three generic hold phrasings and the info box shows the runway
 * instead.
 */
namespace AICommunicationSystem
{
    public class RunwayCrossingHoldShortScript : ScriptGenerator
    {
        private string runwayId;
        private Aircraft occupyingAircraft;

        public RunwayCrossingHoldShortScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string runwayId, Aircraft occupyingAircraft = null) : base(targetAircraft, controllerAI, isProxy)
        {
            this.runwayId = runwayId;
            this.occupyingAircraft = occupyingAircraft;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            // A null occupying aircraft yields an empty status, and that empty status selects the
            // generic branch below. Otherwise the landing-phase flag decides, so any aircraft not
            // in landing phase is called departing.
            string occupyingAircraftStatus = occupyingAircraft != null
                ? occupyingAircraft.AircraftStateFlags.isLandingPhase ? "arriving" : "departing"
                : string.Empty;

            bool hasStatus = !string.IsNullOrEmpty(occupyingAircraftStatus);

            atcComm = script.NewAtcCommunication();
            if (hasStatus)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, hold short of runway {tsRunway.text}, {occupyingAircraftStatus} traffic.",
                    $"{callsignSpoken}, hold short of runway {tsRunway.speak}, {occupyingAircraftStatus} traffic.");
            }
            else
            {
                // Only the no-traffic case puts several phrasings into one transmission; the
                // traffic case adds a single one.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, hold short of runway {tsRunway.text}, expect further clearance shortly.",
                    $"{callsignSpoken}, hold short of runway {tsRunway.speak}, expect further clearance shortly.");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, hold short of runway {tsRunway.text}, standby.",
                    $"{callsignSpoken}, hold short of runway {tsRunway.speak}, standby.");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, hold short of runway {tsRunway.text}, I'll call you back.",
                    $"{callsignSpoken}, hold short of runway {tsRunway.speak}, I'll call you back.");
            }

            if (hasStatus)
            {
                // The label is the status passed through the capitalisation helper with " Traffic"
                // appended, so it always matches the traffic word in the spoken instruction.
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", StringUtilities.CapitalizeFirstInSentence(occupyingAircraftStatus) + " Traffic");
            }
            else
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", tsRunway.text);
            }

            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Hold short of runway {tsRunway.text}, {callsignText}.", $"Hold short of runway {tsRunway.speak}, {callsignSpoken}.");
            // This evaluator has no keywords and passes on any response, so the readback is
            // accepted whatever the pilot says.
            action.parseEntry.NewEvaluator().passOnAnyResponse = true;
            return script;
        }
    }
}
