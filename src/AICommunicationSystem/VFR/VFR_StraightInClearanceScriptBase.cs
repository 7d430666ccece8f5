namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for a straight-in clearance: registers the aircraft in the circuit queue and
    /// marks it cleared once the readback is done.
    /// </summary>
    public abstract class VFR_StraightInClearanceScriptBase : ScriptGenerator
    {
        protected Airport currentAirport;
        protected TextSpeakPhrase tsRunway;
        protected string trafficInfo;
        protected CommonData commonData;

        protected abstract void BuildStraightInCommunication(Script script);

        protected VFR_StraightInClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            currentAirport = TargetAircraft.ReturnClosestAirport();
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // Registered before the position is read so this aircraft is counted; 1 says nothing.
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
            int position = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            trafficInfo = position > 1 ? ", number " + StringUtilities.NumberToWords(position) : "";

            BuildStraightInCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
            TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
