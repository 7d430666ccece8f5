/*
 * Builds the Australian VFR frequency-change exchange: three ATC phrase variants approving the
 * change with the fixed squawk 1200 plus a signoff, the pilot readback, and one evaluator on the
 * squawk. The ATC phrases take their signoff from the controller's region, while the readback
 * takes its signoff from the aircraft's region.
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

	[ScriptDisplayName("Australia - Request Frequency Change (VFR)")]
	public class AU_VFR_RequestFrequencyChangeScript : VFR_RequestFrequencyChangeScriptBase
	{
		/// <summary>
		/// This fixed code is used in every phrase here. String concatenation turns it into "1200"
		/// in both the written and the spoken forms, so the spoken text carries digits, not words.
		/// </summary>
		private const int AU_VFR_SQUAWK = 1200;

		public AU_VFR_RequestFrequencyChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign)
			: base(targetAircraft, controllerAI, isProxy, skipCallsign)
		{
		}


		protected override TextSpeakPhrase GetCallsignVerificationPhrase()
		{
			return new TextSpeakPhrase("Aircraft calling, say callsign.");
		}


		protected override void BuildFrequencyChangeCommunication(Script script, CommonData commonData)
		{
			// groundSignoff goes into the ATC phrases and towerSignoff into the pilot readback.
			// Each is concatenated with no separator, so any spacing has to come from what Signoff
			// returns.
			string groundSignoff = ScriptCommon.Signoff(this.ControllerAI.Region, commonData, true);
			string towerSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, true);

			atcComm = script.NewAtcCommunication(false);

			atcComm.transmission.NewPhrase(
				callsignText + ", frequency change approved, squawk " + AU_VFR_SQUAWK + groundSignoff + ".",
				callsignSpoken + ", frequency change approved, squawk " + AU_VFR_SQUAWK + groundSignoff + ".");

			atcComm.transmission.NewPhrase(
				callsignText + ", squawk " + AU_VFR_SQUAWK + ", frequency change approved" + groundSignoff + ".",
				callsignSpoken + ", squawk " + AU_VFR_SQUAWK + ", frequency change approved" + groundSignoff + ".");

			atcComm.transmission.NewPhrase(
				callsignText + ", no further ATC service, squawk " + AU_VFR_SQUAWK + ", frequency change approved" + groundSignoff + ".",
				callsignSpoken + ", no further ATC service, squawk " + AU_VFR_SQUAWK + ", frequency change approved" + groundSignoff + ".");

			atcComm.infoBoxItemData.additive = false;

			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
				$"Frequency change approved, squawk {AU_VFR_SQUAWK}{towerSignoff}, {callsignText}.",
				$"Frequency change approved, squawk {AU_VFR_SQUAWK}{towerSignoff}, {callsignSpoken}.");

			// Only the squawk is checked, by NumericExact on "1200", with "confirm squawk 1200" as
			// the attached ATC reply.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
			evaluator.NewKeyword($"{AU_VFR_SQUAWK}", KeywordParseRule.NumericExact, "", "");
			evaluator.atcResponse.NewPhrase($"confirm squawk {AU_VFR_SQUAWK}", $"confirm squawk {AU_VFR_SQUAWK}");
		}
	}
}
