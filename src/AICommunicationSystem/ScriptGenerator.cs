namespace AICommunicationSystem
{
    /// <summary>
    /// Builds the Script of one exchange between a controller and an aircraft.
    /// </summary>
    public abstract class ScriptGenerator
    {
        public Aircraft TargetAircraft { get; private set; }
        public ControllerAI ControllerAI { get; private set; }
        public bool IsProxy { get; private set; }
        public bool TryHandleAsCPDLC { get; private set; }

        protected string callsignText;
        protected string callsignSpoken;
        protected string callsignTextFull;
        protected string callsignSpokenFull;
        protected string callsignKeyword;
        protected bool useMetricAltitude;

        protected AtcCommunication atcComm;
        protected PilotCommunication pilotComm;
        protected PlayerAction action;
        protected ParseEvaluator evaluator;

        protected ScriptGenerator(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
        {
            TargetAircraft = targetAircraft;
            ControllerAI = controllerAI;
            IsProxy = isProxy;

            if (targetAircraft != null)
            {
                callsignText = targetAircraft.AircraftData.CallsignText;
                callsignSpoken = targetAircraft.AircraftData.CallsignSpoken;
                callsignTextFull = targetAircraft.AircraftData.CallsignTextFull;
                callsignSpokenFull = targetAircraft.AircraftData.CallsignSpoken;
                callsignKeyword = targetAircraft.AircraftData.CallsignText;
            }

            if (controllerAI != null)
            {
                useMetricAltitude = (controllerAI.Airport?.usesMetricAltitude ?? controllerAI.AreaCode.StartsWith("Z"))
                    && controllerAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
            }
        }

        public abstract Script GenerateScript();

        public virtual void OnScriptComplete() { }

        /// <summary>
        /// The datalink form of the script; null when the script has none.
        /// </summary>
        public virtual CPDLCSystem.CPDLCScript GenerateCpdlcScript() => null;

        public void SetTryHandleAsCPDLC() => TryHandleAsCPDLC = true;
    }
}
