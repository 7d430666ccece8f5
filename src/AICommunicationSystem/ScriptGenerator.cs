using System.Linq;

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

        /// <summary>
        /// "Callsign, instruction." and the readback "Readback, callsign."; a keyword, when given, must be in the player's readback.
        /// </summary>
        protected Script NewInstruction(TextSpeakPhrase instruction, TextSpeakPhrase readback, string keyword = null, KeywordParseRule rule = KeywordParseRule.Exact)
        {
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {instruction.text}.", $"{callsignSpoken}, {instruction.speak}.");
            if (readback == null) return script;
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, keyword == null ? ScriptCommon.acknowledgeInstruction : ScriptCommon.readback, true,
                $"{readback.text}, {callsignText}.", $"{readback.speak}, {callsignSpoken}.");
            if (keyword == null) return script;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(keyword, rule);
            evaluator.atcResponse.NewPhrase(instruction.text, instruction.speak);
            return script;
        }

        /// <summary>
        /// The altitude as the controller's region says it, below or above the transition altitude.
        /// </summary>
        protected TextSpeakPhrase ReturnAltitudePhrase(int feet)
        {
            FlightPlan plan = TargetAircraft.FlightPlan;
            string transition = TargetAircraft.AircraftStateFlags.hasDescentInstruction ? plan.planDestinationTransitionAltitude : plan.planOriginTransitionAltitude;
            int transAlt = int.TryParse(transition, out int t) ? t : 18000;
            return StringUtilities.ReturnAltitudeDynamic(feet, transAlt, ControllerAI.Region, out _, false, useMetricAltitude);
        }

        /// <summary>
        /// Assigns the altitude, as the one last spoken too, and returns it as the region says it.
        /// </summary>
        protected TextSpeakPhrase AssignAltitude(int feet)
        {
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(feet, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            TargetAircraft.AircraftStateFlags.lastSpokenAltitude = feet;
            return ReturnAltitudePhrase(feet);
        }

        /// <summary>
        /// "climb and maintain" (FAA) or "climb to".
        /// </summary>
        protected string ClimbWords => ControllerAI.Region == Phraseology.FAA ? "climb and maintain" : "climb to";

        /// <summary>
        /// "ILS approach runway 02" or "visual approach runway 02": the approach the aircraft flies to its assigned runway.
        /// </summary>
        protected TextSpeakPhrase ReturnApproachPhrase()
        {
            Airport destAirport = TargetAircraft.ReturnDestAirport();
            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase name = TargetAircraft.FlightPlan.approachName;
            if (TargetAircraft.ReturnApproachType(destAirport, runway) != Airport.ApproachType.Visual && !string.IsNullOrEmpty(name.text)) return name;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runway, ControllerAI.Region);
            return new TextSpeakPhrase("visual approach runway " + tsRunway.text, "visual approach runway " + tsRunway.speak);
        }

        /// <summary>
        /// "heading 270", its digits spoken one by one.
        /// </summary>
        protected static TextSpeakPhrase ReturnHeadingPhrase(int heading)
        {
            string digits = (heading <= 0 ? heading + 360 : heading).ToString("000");
            return new TextSpeakPhrase("heading " + digits, "heading " + string.Join(" ", digits.Select(StringUtilities.ToSpokenNumber)));
        }
    }
}
