/*
 * Builds the US reply to a ready-for-departure call. The pilot is told to hold short of the
 * runway, and after departure either to make closed traffic or to remain clear of the class D
 * airspace, with an altitude limit, an optional altimeter and a VFR squawk. The runway, altitude
 * and after-departure text depend on whether the aircraft is looking for circuits. There is one
 * readback evaluator for each item that must be read back. A separate callsign evaluator pushes
 * this same instance again on failure, which is why the squawk is kept in a field.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US ready-for-departure reply: as the Australian one, but hold short, closed traffic and
    /// "at or below" for the altitude.
    /// </summary>
    public class US_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
    {
        // Negative until issued; kept per instance so a pushed retry checks the same code.
        private int cachedSquawk = -1;

        public US_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
            : base(targetAircraft, controllerAI, isProxy, skipCallsign)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            // The US wording of the callsign query that the base class uses when it needs the
            // pilot's callsign.
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildReadyForDepartureCommunication(Script script)
        {
            // The squawk range comes from the departure airport's VFR block, and FormatSquawk
            // produces the digits used in the text, the speech and the readback keyword.
            if (cachedSquawk < 0)
                cachedSquawk = VfrSquawkLookup.GenerateSquawk(depAirport.vfrSquawkBlockMin, depAirport.vfrSquawkBlockMax);
            string squawkDigits = VfrSquawkLookup.FormatSquawk(cachedSquawk);

            // An empty altimeter text removes the altimeter from the clearance, the readback and
            // the info box alike.
            bool hasAltimeter = !string.IsNullOrEmpty(altimeter.text);
            string altimeterWritten = hasAltimeter ? ", altimeter " + altimeter.text : "";
            string altimeterSpoken = hasAltimeter ? ", altimeter " + altimeter.speak : "";

            bool circuits = TargetAircraft.AircraftStateFlags.lookingForVFRCircuits;
            string circuitRunwayId = TargetAircraft.AircraftStateFlags.vfrCircuitRunway;
            // The circuit runway is used only for circuit traffic that has one set. Otherwise,
            // including when vfrCircuitRunway is empty, the base class's departure runway is used.
            if (!circuits || string.IsNullOrEmpty(circuitRunwayId))
                circuitRunwayId = runwayId;
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(circuitRunwayId, ControllerAI.Region);
            string circuitDirection = depAirport.GetCircuitDirection(circuitRunwayId);
            // Circuit traffic gets the circuit altitude and departing traffic gets the airport's
            // maximum VFR departure altitude. The text shows it as digits and the speech as
            // NumberToWords.
            int altitude = circuits ? depAirport.vfrCircuitAlt : depAirport.vfrDepartureMaxAlt;
            // For example, a left circuit gives "make left closed traffic", and a departure names
            // the airport in the airspace phrase.
            string afterText = circuits ? "make " + circuitDirection + " closed traffic" : "remain clear of the " + depAirport.name + " class D airspace";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", hold short runway " + runway.text + ". After departure " + afterText + $", at or below {altitude}{altimeterWritten}, squawk {squawkDigits}.",
                callsignSpoken + ", hold short runway " + runway.speak + ". After departure " + afterText + ", at or below " + StringUtilities.NumberToWords(altitude) + altimeterSpoken + ", squawk " + squawkDigits + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem(circuits ? "Pattern Runway" : "Departure Runway", runway.text);
            if (circuits)
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern", circuitDirection + " closed traffic");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"At or below<br>{altitude} ft");
            if (hasAltimeter)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", altimeter.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawkDigits);
            // The info box is replaced, so only this clearance's items are shown.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Holding short runway {runway.text}, {afterText}, at or below {altitude}{altimeterWritten}, squawk {squawkDigits}, {callsignText}.",
                "Holding short runway " + runway.speak + ", " + afterText + ", at or below " + StringUtilities.NumberToWords(altitude) + altimeterSpoken + ", squawk " + squawkDigits + ", " + callsignSpoken + ".");

            // Each item gets its own evaluator, so a missing runway, altitude or squawk triggers
            // its own correction.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(runway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("verify hold short runway " + runway.text, "verify hold short runway " + runway.speak);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The altitude keyword is the digit string matched numerically, while the correction
            // speaks it in words.
            evaluator.NewKeyword($"{altitude}", KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase($"at or below {altitude}", "at or below " + StringUtilities.NumberToWords(altitude));

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(squawkDigits, KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase("squawk " + squawkDigits, "squawk " + squawkDigits);

            // The direction is checked only for circuit traffic, because a departure clearance
            // names none.
            if (circuits)
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(circuitDirection ?? "", KeywordParseRule.Exact, "", "");
                evaluator.atcResponse.NewPhrase(circuitDirection + " closed traffic", circuitDirection + " closed traffic");
            }

            // The callsign check is a separate evaluator communication. A null callsignKeyword
            // becomes empty, and a failed check pushes this instance again, so the clearance is
            // rebuilt with the same cached squawk.
            var callsignEvaluatorCommunication = script.NewEvaluatorCommunication(true);
            evaluator = callsignEvaluatorCommunication.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(callsignKeyword ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
            evaluator.pushScriptOnFailure = this;
        }
    }
}
