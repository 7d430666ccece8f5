/*
 * Builds the United Kingdom VFR frequency-change exchange, in which ATC approves the change and
 * instructs "squawk conspicuity" rather than a numeric code. The constructor records whether the
 * aircraft was already cleared for its departure, and the builder picks its wording from that
 * snapshot. Already-cleared aircraft get three short approval variants and a readback with nothing
 * to check. Otherwise, three variants restate the control-zone clearance with an optional altitude
 * limit, and the readback is checked for the word "conspicuity". The airport name and altitude
 * come from the controller's airport.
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
using static Airport;

namespace AICommunicationSystem.VFR
{
	using COMMs.ATCScripts;

	[ScriptDisplayName("United Kingdom - Request Frequency Change (VFR)")]
	public class UK_VFR_RequestFrequencyChangeScript : VFR_RequestFrequencyChangeScriptBase
	{
		/// <summary>
		/// This field is read once in the constructor, so later changes to lookingForVFRDeparture
		/// do not alter which wording this instance builds.
		/// </summary>
		private readonly bool wasAlreadyClearedForDeparture;

		public UK_VFR_RequestFrequencyChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
			: base(targetAircraft, controllerAI, isProxy, skipCallsign)
		{
			// Snapshot at construction: true if aircraft was already cleared for their departure.
			// False for first clearances and re-clearances, where ATC must restate the full
			// control zone clearance.
			wasAlreadyClearedForDeparture = targetAircraft.AircraftStateFlags.lookingForVFRDeparture;
		}


		/// <summary>
		/// Supplies the ATC request issued when the caller's callsign has to be verified.
		/// </summary>
		protected override TextSpeakPhrase GetCallsignVerificationPhrase()
		{
			return new TextSpeakPhrase("Aircraft calling, say callsign.");
		}


		protected override void BuildFrequencyChangeCommunication(Script script, CommonData commonData)
		{
			// groundSignoff ends the ATC phrases and towerSignoff ends the pilot readback. Both
			// are concatenated with no separator.
			string groundSignoff = ScriptCommon.Signoff(this.ControllerAI.Region, commonData, true);
			string towerSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, true);
			// A null controller airport gives "", and the phrase then reads "cleared to leave the
			// control zone".
			string departureApName = this.ControllerAI.Airport?.name ?? "";

			atcComm = script.NewAtcCommunication(false);

			if (wasAlreadyClearedForDeparture)
			{
				// UK additional-contact: abbreviated 3-phrase set.
				// No QNH restatement — already issued during initial departure clearance.
				// No clearance restatement — aircraft already cleared for their departure.
				atcComm.transmission.NewPhrase(
					callsignText + ", frequency change approved, squawk conspicuity" + groundSignoff + ".",
					callsignSpoken + ", frequency change approved, squawk conspicuity" + groundSignoff + "."
				);

				atcComm.transmission.NewPhrase(
					callsignText + ", squawk conspicuity, frequency change approved" + groundSignoff + ".",
					callsignSpoken + ", squawk conspicuity, frequency change approved" + groundSignoff + "."
				);

				atcComm.transmission.NewPhrase(
					callsignText + ", roger, squawk conspicuity, frequency change approved" + groundSignoff + ".",
					callsignSpoken + ", roger, squawk conspicuity, frequency change approved" + groundSignoff + "."
				);

				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"Frequency change approved, squawk conspicuity{towerSignoff}, {callsignText}.",
					$"Frequency change approved, squawk conspicuity{towerSignoff}, {callsignSpoken}.");

				// This evaluator is created Standalone with no keyword and no ATC reply attached.
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			}
			else
			{
				// UK first/re-clearance: full control-zone clearance (with max-altitude) +
				// squawk conspicuity + handoff. Altitude is controller-specific (from Airport).
				int maxAlt = this.ControllerAI.Airport?.vfrDepartureMaxAlt ?? 0;
				// For example, a maxAlt of 2500 gives ", not above 2500 feet VFR" in writing and
				// NumberToWords(2500) in speech. Zero or below, which includes a null airport,
				// drops the fragment, so the clearance ends at "control zone".
				string altWritten = maxAlt > 0 ? $", not above {maxAlt} feet VFR" : "";
				string altSpoken = maxAlt > 0 ? ", not above " + StringUtilities.NumberToWords(maxAlt) + " feet VFR" : "";

				atcComm.transmission.NewPhrase(
					callsignText + ", cleared to leave the " + departureApName + " control zone" + altWritten + ", squawk conspicuity" + groundSignoff + ".",
					callsignSpoken + ", cleared to leave the " + departureApName + " control zone" + altSpoken + ", squawk conspicuity" + groundSignoff + "."
				);

				atcComm.transmission.NewPhrase(
					callsignText + ", squawk conspicuity, cleared to leave the " + departureApName + " control zone" + altWritten + groundSignoff + ".",
					callsignSpoken + ", squawk conspicuity, cleared to leave the " + departureApName + " control zone" + altSpoken + groundSignoff + "."
				);

				atcComm.transmission.NewPhrase(
					callsignText + ", no further ATC service, squawk conspicuity, cleared to leave the " + departureApName + " control zone" + altWritten + groundSignoff + ".",
					callsignSpoken + ", no further ATC service, squawk conspicuity, cleared to leave the " + departureApName + " control zone" + altSpoken + groundSignoff + "."
				);

				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					"Cleared to leave the " + departureApName + " control zone" + altWritten + ", squawk conspicuity" + towerSignoff + ", " + callsignText + ".",
					"Cleared to leave the " + departureApName + " control zone" + altSpoken + ", squawk conspicuity" + towerSignoff + ", " + callsignSpoken + ".");

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				// Only the word "conspicuity" is checked, by exact match. The airport name and
				// altitude in the readback are not checked.
				evaluator.NewKeyword("conspicuity", KeywordParseRule.Exact, "", "");
				evaluator.atcResponse.NewPhrase("confirm squawk conspicuity", "confirm squawk conspicuity");
			}
		}
	}
}
