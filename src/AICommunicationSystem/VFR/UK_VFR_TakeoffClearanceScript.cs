/*
 * Supplies the United Kingdom wording for a VFR takeoff clearance by overriding hooks of
 * VFR_TakeoffClearanceScriptBase: wind formatting, a no-delay suffix chosen by an integer roll,
 * the callsign prompt, circuit-direction processing, and two builders. One builder clears the
 * aircraft for takeoff with "hand circuits"; the other clears a plain VFR departure. Each builder
 * adds the ATC transmission, info box entries, a takeoff action carrying the pilot readback, and
 * one evaluator whose ATC reply restates the clearance. ATC transmissions use the full callsign,
 * while the readback and the correction reply use the short one. Both builders read wind, noDelay,
 * circuitDirection and cautionWakeTurbulence without setting them.
 */
using UnityEngine;
using COMMs;
using KeywordParser;
using TMPro;
using static KeywordParser.EvaluatorResult;
using Random = UnityEngine.Random;
using System;
using static Airport;
using static VectorUtilities;

namespace AICommunicationSystem.VFR
{
	using COMMs.ATCScripts;

	public class UK_VFR_TakeoffClearanceScript : VFR_TakeoffClearanceScriptBase
	{
		public UK_VFR_TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway)
			: base(targetAircraft, controllerAI, isProxy, isCommand, lastWakeOnRunway)
		{
		}


		/// <summary>
		/// Adds a trailing ", " so the result can sit directly before "runway". For example, "270
		/// at 10" becomes "270 at 10, ". A null or empty input yields nothing, giving "&lt;comm
		/// name&gt;, runway ...".
		/// </summary>
		protected override string FormatWind(string rawWind)
		{
			if (!string.IsNullOrEmpty(rawWind)) return rawWind + ", ";
			return string.Empty;
		}


		/// <summary>
		/// Maps the roll to a suffix with a leading comma: 0 gives "keep it rolling" and 1 gives
		/// "no delay". Every other value, negative ones included, gives "immediate".
		/// </summary>
		protected override string GetNoDelay(int roll)
		{
			return roll switch
			{
				0 => ", keep it rolling",
				1 => ", no delay",
				_ => ", immediate"
			};
		}


		protected override TextSpeakPhrase GetCallsignVerificationPhrase()
		{
			return new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
		}


		protected override string ProcessCircuitDirection(string rawDirection)
		{
			// UK uses the raw direction as-is
			return rawDirection;
		}


		/// <summary>
		/// The direction is followed by " hand circuits", so a raw value such as "right" reads
		/// "right hand circuits". cautionWakeTurbulence is appended after the full stop.
		/// </summary>
		protected override void BuildCircuitCommunication(Script script)
		{
			string commNameLocal = this.ControllerAI.CommDetails.commName;

			atcComm = script.NewAtcCommunication(false);
			atcComm.transmission.NewPhrase(
				callsignTextFull + ", " + commNameLocal + ", " + wind + "runway " + tsRunway.text + ", cleared for takeoff, " + circuitDirection + " hand circuits" + noDelay + "." + cautionWakeTurbulence,
				callsignSpokenFull + ", " + commNameLocal + ", " + wind + "runway " + tsRunway.speak + ", cleared for takeoff, " + circuitDirection + " hand circuits" + noDelay + "." + cautionWakeTurbulence
			);
			atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
			atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", circuitDirection + " hand");

			pilotComm = script.NewPilotCommunication(false);
			// The action is created with empty text and receives its readback through
			// transmission.NewPhrase on the next statement.
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
			action.transmission.NewPhrase(
				"Cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " hand circuits, " + callsignText + ".",
				"Cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " hand circuits, " + callsignSpoken + "."
			);

			// A single Standalone evaluator holds both the runway and the direction keywords. It
			// has one "Negative" reply that restates the whole clearance.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
			evaluator.NewKeyword(circuitDirection ?? "", KeywordParseRule.Exact, "", "");
			evaluator.atcResponse.NewPhrase(
				"Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ", " + circuitDirection + " hand circuits.",
				"Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + ", " + circuitDirection + " hand circuits."
			);
		}


		protected override void BuildDepartureCommunication(Script script)
		{
			string commNameLocal = this.ControllerAI.CommDetails.commName;

			atcComm = script.NewAtcCommunication(false);
			atcComm.transmission.NewPhrase(
				callsignTextFull + ", " + commNameLocal + ", " + wind + "runway " + tsRunway.text + ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence,
				callsignSpokenFull + ", " + commNameLocal + ", " + wind + "runway " + tsRunway.speak + ", cleared for takeoff" + noDelay + "." + cautionWakeTurbulence
			);
			atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);
			atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "VFR Departure");

			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
			action.transmission.NewPhrase(
				"Cleared for takeoff runway " + tsRunway.text + ", " + callsignText + ".",
				"Cleared for takeoff runway " + tsRunway.speak + ", " + callsignSpoken + "."
			);

			// The departure version checks only the runway, and its reply restates the runway
			// alone.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
			evaluator.atcResponse.NewPhrase(
				"Negative, " + callsignText + ", cleared for takeoff runway " + tsRunway.text + ".",
				"Negative, " + callsignSpoken + ", cleared for takeoff runway " + tsRunway.speak + "."
			);
		}
	}
}
