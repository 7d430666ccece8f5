namespace AICommunicationSystem.VFR
{
    public class US_VFR_PlayerGoAroundScript : ScriptGenerator
    {
        private readonly string circuitDirection;
        private readonly string runwayId;

        public US_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string runwayId)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.circuitDirection = circuitDirection;
            this.runwayId = runwayId;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            string dir = StringUtilities.CapitalizeFirstInSentence(circuitDirection);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, make {circuitDirection} closed traffic, report downwind.", $"{callsignSpoken}, roger, make {circuitDirection} closed traffic, report downwind.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around", circuitDirection + " circuit");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, $"{dir} closed traffic, wilco, {callsignText}.", $"{dir} closed traffic, wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            return script;
        }

        /// <summary>
        /// The go-around gives up the runway and starts a fresh circuit.
        /// </summary>
        public override void OnScriptComplete()
        {
            if (ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                runwayController.TryRemoveAircraftFromTakeoffLandings(runwayId, TargetAircraft);
                runwayController.TryRemoveAircraftApproaching(runwayId, TargetAircraft);
            }
            TargetAircraft.AircraftStateFlags.isVfrGoAround = true;
            TargetAircraft.AircraftStateFlags.ResetForCircuitReEntry();
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
