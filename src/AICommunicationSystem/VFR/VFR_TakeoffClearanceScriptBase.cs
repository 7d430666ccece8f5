/*
 * Builds the VFR takeoff clearance. It fills wind, runway, no-delay wording, circuit direction and
 * wake caution into protected fields, adds a callsign check for a player not yet commanded, then
 * hands the script to the circuit or departure builder. Subclasses supply every phrase through the
 * abstract hooks, and the builders read the fields set here, so they must run after them.
 */
using Random = UnityEngine.Random;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for the VFR takeoff clearance: wind, no-delay order, circuit direction and wake
    /// caution are worked out here, the wording comes from the region subclass.
    /// </summary>
    public abstract class VFR_TakeoffClearanceScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Set by GenerateScript before BuildCircuitCommunication or BuildDepartureCommunication is
        /// called, and read there by the subclass.
        /// </summary>
        protected string wind;
        protected string noDelay;
        protected TextSpeakPhrase tsRunway;
        protected string circuitDirection;
        protected string cautionWakeTurbulence;
        protected CommonData commonData;
        private bool isCommand;
        private AircraftData.WakeDesignation lastWakeOnRunway;

        protected abstract string FormatWind(string rawWind);
        protected abstract string GetNoDelay(int roll);
        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract string ProcessCircuitDirection(string rawDirection);
        protected abstract void BuildCircuitCommunication(Script script);
        protected abstract void BuildDepartureCommunication(Script script);

        protected VFR_TakeoffClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.lastWakeOnRunway = lastWakeOnRunway;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            string runwayId = flags.assignedRunway;

            wind = FormatWind(ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData));
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // As for IFR traffic: an arrival inside 8 miles makes the takeoff a no-delay one.
            (Aircraft incoming, int mileage) = ControllerAI.Airport.airportInstance.RunwayController.ReturnClosestIncomingAircraft(runwayId);
            // Only an arrival at 1 to 7 miles counts; 0 and 8 do not. The roll is 0, 1 or 2, and
            // noDelayTakeoff is set only if the subclass returns words for it.
            noDelay = incoming && mileage < 8 && mileage > 0 ? GetNoDelay(Random.Range(0, 3)) : "";
            if (!string.IsNullOrEmpty(noDelay))
                flags.noDelayTakeoff = true;

            string rawDirection = string.IsNullOrEmpty(flags.overrideCircuitDirection)
                ? ControllerAI.Airport.GetCircuitDirection(runwayId)
                : flags.overrideCircuitDirection;
            circuitDirection = ProcessCircuitDirection(rawDirection);

            // This compares enum order: the caution is added only when the last wake on the runway
            // ranks above this airframe's. The leading space lets it append to a sentence.
            cautionWakeTurbulence = lastWakeOnRunway > TargetAircraft.AircraftData.AirframeWakeType
                ? " Caution wake turbulence."
                : string.Empty;

            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !isCommand)
            {
                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
                // The generator is marked as a command before it is handed to the verification
                // script, so a later GenerateScript on it adds no second check.
                isCommand = true;
                evaluatorCommunication.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, GetCallsignVerificationPhrase());
            }

            // Circuits go to the circuit builder. Every other case, including neither looking-for
            // flag being set, gets the departure wording.
            if (flags.lookingForVFRCircuits)
                BuildCircuitCommunication(script);
            else
                BuildDepartureCommunication(script);

            return script;
        }
    }
}
