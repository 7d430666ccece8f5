/*
 * Generates the controller's reply to a VFR ready-for-departure call. GenerateScript fills the
 * shared fields (common data, airport, runway, altimeter) and then hands the script to the
 * subclass's BuildReadyForDepartureCommunication, which reads them. For a player aircraft that has
 * not been checked yet, an evaluator step first pushes a callsign verification script, which is
 * given this generator.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for the ready-for-departure reply: an optional callsign check, the departure
    /// airport, runway and QNH, then region wording supplied by the subclass.
    /// </summary>
    public abstract class VFR_ReadyForDepartureScriptBase : ScriptGenerator
    {
        /// <summary>
        /// These fields are filled by GenerateScript before the subclass builder runs, and they
        /// hold nothing until then.
        /// </summary>
        protected Airport depAirport;
        protected TextSpeakPhrase altimeter;
        protected string runwayId;
        protected TextSpeakPhrase tsRunway;
        protected CommonData commonData;
        private bool skipCallsign;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildReadyForDepartureCommunication(Script script);

        protected VFR_ReadyForDepartureScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Player only; the flag is set first so the re-run after verification skips it.
            if (TargetAircraft.IsPlayer && !skipCallsign)
            {
                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
                skipCallsign = true;
                evaluatorCommunication.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, GetCallsignVerificationPhrase());
            }

            depAirport = ControllerAI.Airport;
            runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            // If no runway is assigned (null or empty), the flight plan's planned departure runway
            // is used.
            if (string.IsNullOrEmpty(runwayId))
                runwayId = TargetAircraft.FlightPlan.planDepartRunway;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            // Only the second tuple item is kept: the altimeter as a text-and-speech phrase.
            altimeter = StringUtilities.ReturnAltimeterParsed(depAirport.metar, depAirport.region).Item2;

            // This is called last, so every field above is set when the subclass builds its
            // wording.
            BuildReadyForDepartureCommunication(script);
            return script;
        }
    }
}
