/*
 * Builds the United Kingdom VFR ready-for-departure exchange: an ATC hold-position clearance with
 * an altitude limit qualified as VFR, an optional QNH and a squawk, the pilot readback the script
 * expects, one evaluator per readback item with its own ATC correction phrase, and a final
 * callsign check. The aircraft's lookingForVFRCircuits flag selects between "hand visual circuits"
 * wording and control-zone departure wording. ATC transmissions address the aircraft by its full
 * callsign, while the readback ends with the short one. The squawk is drawn once per script
 * instance from the departure airport's VFR block and reused on any later build of that instance.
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

	[ScriptDisplayName("United Kingdom - Ready for Departure (VFR)")]
	public class UK_VFR_ReadyForDepartureScript : VFR_ReadyForDepartureScriptBase
	{
		/// <summary>
		/// Holds the generated squawk code. The value -1 marks "not yet generated", so the first
		/// build draws a code and later builds on this instance keep it.
		/// </summary>
		private int cachedSquawk = -1;

		public UK_VFR_ReadyForDepartureScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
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
			// The digit string from FormatSquawk is reused unchanged in the written phrase, the
			// spoken phrase, the info box and the squawk keyword, so they cannot disagree.
			string squawkDigits = VfrSquawkLookup.FormatSquawk(cachedSquawk);

			// Optional QNH — omit phrase fragment if QNH has not been set
			bool hasAltimeter = !string.IsNullOrEmpty(altimeter.text);
			// Each fragment starts with ", ". When the QNH text is null or empty, both the written
			// and the spoken phrases read "... feet VFR, squawk ..." with no gap.
			string altimeterWritten = hasAltimeter ? ", " + altimeter.text : "";
			string altimeterSpoken = hasAltimeter ? ", " + altimeter.speak : "";

			if (TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
			{
				// VFR Circuits flow — no DCT
				atcComm = script.NewAtcCommunication(false);

				// The circuit runway comes from the aircraft state, and a null or empty value
				// falls back to runwayId. The direction is looked up with that same id, so the
				// runway and direction stay consistent.
				string circuitRunwayId = TargetAircraft.AircraftStateFlags.vfrCircuitRunway;
				if (string.IsNullOrEmpty(circuitRunwayId))
					circuitRunwayId = runwayId;
				TextSpeakPhrase circuitRunway = ScriptCommon.ReturnTextSpeakRunway(circuitRunwayId, this.ControllerAI.Region);
				string circuitDirection = depAirport.GetCircuitDirection(circuitRunwayId);

				// UK VFR circuit: altitude qualified as VFR
				atcComm.transmission.NewPhrase(
					callsignTextFull + ", hold position. After departure runway " + circuitRunway.text + ", enter " + circuitDirection + " hand visual circuits, " +
					$"not above {depAirport.vfrCircuitAlt} feet VFR{altimeterWritten}, squawk {squawkDigits}.",
					callsignSpokenFull + ", hold position. After departure runway " + circuitRunway.speak + ", enter " + circuitDirection + " hand visual circuits, " +
					$"not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet VFR" + altimeterSpoken + ", squawk " + squawkDigits + "."
				);

				// The circuit info box adds a QNH entry only when QNH text exists. It is labelled
				// "QNH" here but "Altimeter" in the departure branch.
				atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Runway", circuitRunway.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", circuitDirection + " hand");
				atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{depAirport.vfrCircuitAlt} ft");
				if (hasAltimeter)
					atcComm.infoBoxItemData.NewInfoBoxItem("QNH", altimeter.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawkDigits ?? "");
				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				// The readback ends with the short callsignText, even though the ATC phrase used
				// callsignTextFull.
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"Hold position. Runway {circuitRunway.text}, after departure {circuitDirection} hand visual circuits, not above {depAirport.vfrCircuitAlt} feet VFR{altimeterWritten}, squawk {squawkDigits}, {callsignText}.",
					"Hold position. Runway " + circuitRunway.speak + ", after departure " + circuitDirection + " hand visual circuits, not above " +
					StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet VFR" + altimeterSpoken + ", squawk " + squawkDigits + ", " + callsignSpoken + ".");

				// Each evaluator pairs one expected readback item with the ATC reply attached to
				// it. The runway is matched by RunwayExact on its spoken form, the altitude by
				// NumericExact on its digits, the squawk by its digits, and the direction by exact
				// text. For example, vfrCircuitAlt 2000 gives the keyword "2000", while the spoken
				// reply is NumberToWords(2000) followed by " feet VFR".
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((circuitRunway.speak) ?? "", KeywordParseRule.RunwayExact, "", "");
				evaluator.atcResponse.NewPhrase("confirm runway " + circuitRunway.text, "confirm runway " + circuitRunway.speak);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword($"{depAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase($"not above {depAirport.vfrCircuitAlt} feet VFR",
					$"not above " + StringUtilities.NumberToWords(depAirport.vfrCircuitAlt) + " feet VFR");

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((squawkDigits) ?? "", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase("squawk " + squawkDigits, "squawk " + squawkDigits);

				// The keyword is the bare direction word, while the attached reply adds " hand
				// circuits".
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((circuitDirection) ?? "", KeywordParseRule.Exact, "", "");
				evaluator.atcResponse.NewPhrase(circuitDirection + " hand circuits", circuitDirection + " hand circuits");
			}
			else
			{
				atcComm = script.NewAtcCommunication(false);

				atcComm.transmission.NewPhrase(
					callsignTextFull + ", hold position. Runway " + tsRunway.text + ", after departure you are cleared to leave the " + depAirport.name + " control zone, " +
					$"not above {depAirport.vfrDepartureMaxAlt} feet VFR{altimeterWritten}, squawk {squawkDigits}.",
					callsignSpokenFull + ", hold position. Runway " + tsRunway.speak + ", after departure you are cleared to leave the " + depAirport.name + " control zone, " +
					$"not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet VFR" + altimeterSpoken + ", squawk " + squawkDigits + "."
				);

				atcComm.infoBoxItemData.NewInfoBoxItem("Departure Runway", tsRunway.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{depAirport.vfrDepartureMaxAlt} ft");
				if (hasAltimeter)
					atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", altimeter.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawkDigits ?? "");
				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"Hold position. Runway {tsRunway.text}, after departure cleared to leave the {depAirport.name} control zone, not above {depAirport.vfrDepartureMaxAlt} feet VFR{altimeterWritten}, squawk {squawkDigits}, {callsignText}.",
					"Hold position. Runway " + tsRunway.speak + ", after departure cleared to leave the " + depAirport.name + " control zone, not above " +
					StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet VFR" + altimeterSpoken + ", squawk " + squawkDigits + ", " + callsignSpoken + ".");

				// The departure branch checks runway, altitude and squawk, with no direction
				// keyword.
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((tsRunway.speak) ?? "", KeywordParseRule.RunwayExact, "", "");
				evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword($"{depAirport.vfrDepartureMaxAlt}", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase($"not above {depAirport.vfrDepartureMaxAlt} feet VFR",
					$"not above " + StringUtilities.NumberToWords(depAirport.vfrDepartureMaxAlt) + " feet VFR");

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword((squawkDigits) ?? "", KeywordParseRule.NumericExact, "", "");
				evaluator.atcResponse.NewPhrase("squawk " + squawkDigits, "squawk " + squawkDigits);
			}

			// The callsign check is added after either branch. It matches callsignKeyword
			// alphabetically against the aircraft's full callsign. pushScriptOnFailure is this
			// same instance, so if it is built again, the stored cachedSquawk keeps the squawk
			// unchanged.
			var callsignEvaluatorCommunication = script.NewEvaluatorCommunication(true);
			evaluator = callsignEvaluatorCommunication.NewEvaluator(true, 0, "", ElementAppendRule.Join);
			evaluator.NewKeyword((callsignKeyword) ?? "", KeywordParseRule.CallsignExactAlphabetic, "", TargetAircraft.AircraftData.CallsignTextFull);
			evaluator.pushScriptOnFailure = this;
		}
	}
}
