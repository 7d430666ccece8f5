/*
 * A go-around script in three parts: the controller acknowledges with the circuit instruction and
 * asks for a downwind report, the pilot reads back the circuit, and on completion the aircraft
 * leaves the runway's lists and re-enters the circuit. Region subclasses supply the direction,
 * runway, instruction and circuit name through the constructor, and this class only assembles
 * them.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// A go-around the pilot reports: the circuit to fly next, in the region's words.
    /// </summary>
    public abstract class VFR_PlayerGoAroundScriptBase : ScriptGenerator
    {
        private readonly string circuitDirection;
        private readonly string runwayId;
        private readonly string circuitInstruction;
        private readonly string circuitName;

        protected VFR_PlayerGoAroundScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string runwayId, string circuitInstruction, string circuitName)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.circuitDirection = circuitDirection;
            this.runwayId = runwayId;
            this.circuitInstruction = circuitInstruction;
            this.circuitName = circuitName;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            // Capitalised because it opens the readback, so "left" becomes "Left" in "Left
            // <circuit name>, wilco, <callsign>."
            string dir = StringUtilities.CapitalizeFirstInSentence(circuitDirection);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, {circuitInstruction}, report downwind.", $"{callsignSpoken}, roger, {circuitInstruction}, report downwind.");
            // The info box shows the direction with " circuit" added, for example "left circuit".
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around", circuitDirection + " circuit");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, $"{dir} {circuitName}, wilco, {callsignText}.", $"{dir} {circuitName}, wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            return script;
        }

        /// <summary>
        /// The go-around gives up the runway and starts a fresh circuit.
        /// </summary>
        public override void OnScriptComplete()
        {
            // The runway lists are only touched at the player's airport; elsewhere only the flags
            // change and actions are refreshed.
            if (ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                runwayController.TryRemoveAircraftFromTakeoffLandings(runwayId, TargetAircraft);
                runwayController.TryRemoveAircraftApproaching(runwayId, TargetAircraft);
            }
            // The flags are set before TryRefreshActions, so the refreshed actions are built from
            // the go-around state.
            TargetAircraft.AircraftStateFlags.isVfrGoAround = true;
            TargetAircraft.AircraftStateFlags.ResetForCircuitReEntry();
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
