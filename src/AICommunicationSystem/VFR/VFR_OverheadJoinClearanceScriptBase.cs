namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for an overhead join: registers the aircraft in the circuit queue, marks it as
    /// an overhead join and activates the circuit on its runway.
    /// </summary>
    public abstract class VFR_OverheadJoinClearanceScriptBase : ScriptGenerator
    {
        protected Airport currentAirport;
        protected TextSpeakPhrase tsRunway;
        protected string trafficInfo;
        protected CommonData commonData;
        private string runwayId;

        protected abstract void BuildOverheadJoinCommunication(Script script);

        protected VFR_OverheadJoinClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            currentAirport = TargetAircraft.ReturnClosestAirport();
            runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            int position = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            trafficInfo = position > 1 ? ", number " + StringUtilities.NumberToWords(position) : "";

            // Set at once so the overhead and deadside reports are offered.
            TargetAircraft.AircraftStateFlags.isOverheadJoin = true;

            BuildOverheadJoinCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(runwayId);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
