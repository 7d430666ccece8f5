/*
 * Gives the shared VFR takeoff clearance its US wording. The overrides shape the wind prefix, the
 * no-delay suffix, the callsign query and the circuit direction. One of two builders then writes
 * the clearance: one for circuit traffic that adds closed traffic, and one for departing traffic.
 * Both read the base's wind, noDelay, cautionWakeTurbulence, tsRunway and circuitDirection fields.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US takeoff clearance: as the UK and Australian ones, but circuit traffic is told to make
    /// closed traffic and no facility name is given.
    /// </summary>
    public class US_VFR_TakeoffClearanceScript : VFR_TakeoffClearanceScriptBase
    {
        public US_VFR_TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway)
            : base(targetAircraft, controllerAI, isProxy, isCommand, lastWakeOnRunway)
        {
        }

        protected override string FormatWind(string rawWind)
        {
            // An empty wind gives an empty prefix; otherwise ", " is appended so the wind text
            // sits directly before "runway".
            return string.IsNullOrEmpty(rawWind) ? string.Empty : rawWind + ", ";
        }

        /// <summary>
        /// Any other roll gives ", no delay", and either suffix goes just before the clearance's
        /// closing full stop.
        /// </summary>
        protected override string GetNoDelay(int roll)
        {
            // As the IFR takeoff clearance: one roll in three says "keep it rolling".
            return roll == 0 ? ", keep it rolling" : ", no delay";
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
        }

        protected override string ProcessCircuitDirection(string rawDirection)
        {
            // The direction is passed on unchanged, so "left" appears as is in "make left closed
            // traffic".
            return rawDirection;
        }

        protected override void BuildCircuitCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            // Because FormatWind already ends in ", ", an empty wind still reads "callsign, runway
            // ...".
            atcComm.transmission.NewPhrase(
                callsignText + ", " + wind + "runway " + tsRunway.text + ", cleared for takeoff, make " + circuitDirection + " closed traffic" + noDelay + "." + cautionWakeTurbulence,
                callsignSpoken + ", " + wind + "runway " + tsRunway.speak + ", cleared for takeoff, make " + circuitDirection + " closed traffic" + noDelay + "." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern", circuitDirection + " closed traffic");

            pilotComm = script.NewPilotCommunication(false);
            // The action has empty text and is named by ScriptCommon.takeoff; its readback phrase
            // is added on the next line.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase(
                "Cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " closed traffic, " + callsignText + ".",
                "Cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " closed traffic, " + callsignSpoken + ".");

            // Both the runway and the direction are keywords of one evaluator. When either is
            // missing, the controller repeats the clearance starting with "Negative".
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.NewKeyword(circuitDirection ?? "", KeywordParseRule.Exact, "", "");
            evaluator.atcResponse.NewPhrase(
                "Negative, " + callsignText + ", runway " + tsRunway.text + ", cleared for takeoff, make " + circuitDirection + " closed traffic.",
                "Negative, " + callsignSpoken + ", runway " + tsRunway.speak + ", cleared for takeoff, make " + circuitDirection + " closed traffic.");
        }

        protected override void BuildDepartureCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", " + wind + "runway " + tsRunway.text + ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence,
                callsignSpoken + ", " + wind + "runway " + tsRunway.speak + ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence);
            // The info box shows "VFR Departure" where the circuit builder shows the pattern
            // direction.
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "VFR Departure");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase(
                "Cleared for takeoff runway " + tsRunway.text + ", " + callsignText + ".",
                "Cleared for takeoff runway " + tsRunway.speak + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Only the runway is checked here, since a departure clearance names no direction.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase(
                "Negative, " + callsignText + ", runway " + tsRunway.text + ", cleared for takeoff.",
                "Negative, " + callsignSpoken + ", runway " + tsRunway.speak + ", cleared for takeoff.");
        }
    }
}
