/*
 * Builds the Australian VFR ready-for-departure exchange: an ATC hold-position clearance with an
 * altitude limit, an optional QNH and a squawk, the pilot readback the script expects, one
 * evaluator per readback item with its own ATC correction phrase, and a final callsign check. The
 * aircraft's lookingForVFRCircuits flag selects between circuit wording and control-zone departure
 * wording. The squawk is drawn once per script instance from the departure airport's VFR block and
 * stored in a field, so a repeat build on the same instance reuses it. Every phrase is built
 * twice, as a written form and a spoken form, and the two are kept item for item in step.
 */
using UnityEngine;
using System.Linq;
using COMMs;
using KeywordParser;
using TMPro;
using static KeywordParser.EvaluatorResult;
using Random = UnityEngine.Random;
using System;
using static VectorUtilities;

namespace AICommunicationSystem.VFR
{
    using COMMs.ATCScripts;

	[ScriptDisplayName("Australia - Ready for Departure (VFR)")]
	public class AU_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
	{
		/// <summary>
		/// Holds the generated squawk code. The value -1 marks "not yet generated", so the first
		/// build draws a code and any later build on this same instance keeps it.
		/// </summary>
		private int cachedSquawk = -1;

		public AU_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
			: base(targetAircraft, controllerAI, isProxy, skipCallsign)
		{
		}


		/// <summary>
		/// Supplies the ATC request issued when the caller's callsign has to be verified.
		/// </summary>
		protected override TextSpeakPhrase GetCallsignVerificationPhrase()
		{
			return new TextSpeakPhrase("Aircraft calling, say callsign.");
		}


		protected override void BuildReadyForDepartureCommunication(Script script)
		{
			// Generate squawk once per departure; reuse across retried readbacks
			if (cachedSquawk < 0)
				cachedSquawk = VfrSquawkLookup.GenerateSquawk(depAirport.vfrSquawkBlockMin, depAirport.vfrSquawkBlockMax);
			// FormatSquawk turns the stored integer into the digit string that is used verbatim in
			// the written phrase, the spoken phrase, the info box and the squawk keyword, so all
			// four agree.
			string squawkDigits = VfrSquawkLookup.FormatSquawk(cachedSquawk);

			// QNH optional — omit phrase fragment if QNH has not been set
			bool hasAltimeter = !string.IsNullOrEmpty(altimeter.text);
			// Each fragment carries its own leading comma. When the QNH text is null or empty, the
			// phrase closes up to "... feet, squawk ..." with no empty slot.
			string altimeterWritten = hasAltimeter ? ", " + altimeter.text : "";
			string altimeterSpoken = hasAltimeter ? ", " + altimeter.speak : "";

			if (TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
			{
				// VFR Circuits flow — no DCT
				atcComm = script.NewAtcCommunication(false);

				// The circuit runway comes from the aircraft state, and a null or empty value
				// falls back to runwayId. The direction is looked up with the same id, so the
				// runway and direction given to the pilot belong together.
				string circuitRunwayId = TargetAircraft.AircraftStateFlags.vfrCircuitRunway;
				if (string.IsNullOrEmpty(circuitRunwayId))
					circuitRunwayId = runwayId;
				TextSpeakPhrase circuitRunway = ScriptCommon.ReturnTextSpeakRunway(circuitRunwayId, this.ControllerAI.Region);
				string circuitDirection = depAirport.GetCircuitDirection(circuitRunwayId);

				atcComm.transmission.NewPhrase(
					callsignText + ", hold position. After departure runway " + circuitRunway.text + ", enter " + circuitDirection + " circuit, " +
					$"not above {depAirport.vfrCircuitAlt} feet{altimeterWritten}, squawk {squawkDigits}.",
					callsignSpoken + ", hold position. After departure runway " + circuitRunway.speak + ", enter " + circuitDirection + " circuit, " +
					$"not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet" + altimeterSpoken + ", squawk " + squawkDigits + "."
				);

				// The circuit info box lists runway, direction, altitude and squawk, with no
				// altimeter entry.
				atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Runway", circuitRunway.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", circuitDirection + " circuit");
				atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{depAirport.vfrCircuitAlt} ft");
				atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawkDigits ?? "");
				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"Hold position. Runway {circuitRunway.text}, after departure {circuitDirection} circuit, not above {depAirport.vfrCircuitAlt} feet{altimeterWritten}, squawk {squawkDigits}, {callsignText}.",
					"Hold position. Runway " + circuitRunway.speak + ", after departure " + circuitDirection + " circuit, not above " +
					StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet" + altimeterSpoken + ", squawk " + squawkDigits + ", " + callsignSpoken + ".");

				// Each evaluator pairs one expected readback item with the ATC reply attached to
				// it. The runway is matched by RunwayExact on its spoken form, the altitude by
				// NumericExact on its digit string, the squawk by its digits, and the direction by
				// exact text. For example, vfrCircuitAlt 1500 gives the keyword "1500", while the
				// spoken reply uses NumberToWords(1500). Because evaluator is reassigned each
				// time, only the last evaluator is left in the field.
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((circuitRunway.speak) ?? "", KeywordParseRule.RunwayExact, "", "");
				evaluator.atcResponse.NewPhrase("confirm runway " + circuitRunway.text, "confirm runway " + circuitRunway.speak);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword($"{depAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase($"not above {depAirport.vfrCircuitAlt} feet", $"not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet");

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((squawkDigits) ?? "", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase("squawk " + squawkDigits, "squawk " + squawkDigits);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((circuitDirection) ?? "", KeywordParseRule.Exact, "", "");
				evaluator.atcResponse.NewPhrase(circuitDirection + " circuit", circuitDirection + " circuit");
			}
			else
			{
				atcComm = script.NewAtcCommunication(false);

				atcComm.transmission.NewPhrase(
					callsignText + ", hold position. Runway " + tsRunway.text + ", after departure you are cleared to leave the " + depAirport.name + " control zone, " +
					$"not above {depAirport.vfrDepartureMaxAlt} feet{altimeterWritten}, squawk {squawkDigits}.",
					callsignSpoken + ", hold position. Runway " + tsRunway.speak + ", after departure you are cleared to leave the " + depAirport.name + " control zone, " +
					$"not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet" + altimeterSpoken + ", squawk " + squawkDigits + "."
				);

				atcComm.infoBoxItemData.NewInfoBoxItem("Departure Runway", tsRunway.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{depAirport.vfrDepartureMaxAlt} ft");
				// The altimeter appears in the info box only when QNH text is present, matching
				// the optional phrase fragment.
				if (hasAltimeter)
					atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", altimeter.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawkDigits ?? "");
				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"Hold position. Runway {tsRunway.text}. After departure, cleared to leave the {depAirport.name} control zone, not above {depAirport.vfrDepartureMaxAlt} feet{altimeterWritten}, squawk {squawkDigits}, {callsignText}.",
					"Hold position. Runway " + tsRunway.speak + ", after departure, cleared to leave the " + depAirport.name + " control zone, not above " +
					StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet" + altimeterSpoken + ", squawk " + squawkDigits + ", " + callsignSpoken + ".");

				// The departure branch checks three items: runway, altitude and squawk. No
				// direction keyword exists here.
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((tsRunway.speak) ?? "", KeywordParseRule.RunwayExact, "", "");
				evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword($"{depAirport.vfrDepartureMaxAlt}", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase($"not above {depAirport.vfrDepartureMaxAlt} feet", $"not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet");

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((squawkDigits) ?? "", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase("squawk " + squawkDigits, "squawk " + squawkDigits);
			}

			// The callsign check is added after either branch. It matches callsignKeyword
			// alphabetically against the aircraft's full callsign. pushScriptOnFailure is set to
			// this same instance, so if it is built again, cachedSquawk is already set and the
			// squawk stays the same.
			var callsignEvaluatorCommunication = script.NewEvaluatorCommunication(true);
			evaluator = callsignEvaluatorCommunication.NewEvaluator(true, 0, "", ElementAppendRule.Join);
			evaluator.NewKeyword((callsignKeyword) ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
			evaluator.pushScriptOnFailure = this;
		}
	}
}
