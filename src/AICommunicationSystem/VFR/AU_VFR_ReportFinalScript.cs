/*
 * Assembles a single clearance transmission from three parts: the clearance text derived from the
 * aircraft's landing intention, the airport wind, and the aircraft's queue position for runwayId.
 * The pilot's readback is then checked against the runway's spoken form.
 * GetCallsignVerificationPhrase replaces the base wording with "Aircraft on final, say callsign."
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian landing clearance: the US form, with the clearance text taken from the landing
    /// intention.
    /// </summary>
    public class AU_VFR_ReportFinalScript : VFR_ReportFinalScriptBase
    {
        public AU_VFR_ReportFinalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck = false, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft on final, say callsign.");
        }

        protected override void BuildReportFinalCommunication(Script script)
        {
            string clearanceText = ScriptCommon.GetVFRIntentionClearanceText(TargetAircraft.AircraftStateFlags.vfrLandingIntention);

            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // An empty wind adds nothing. Otherwise a comma and space are appended so the wind
            // sits between the sequence number and "runway". Every "000" is then replaced with
            // "360", so "000 at 5" becomes "360 at 5, ".
            wind = string.IsNullOrEmpty(wind) ? string.Empty : $"{wind}, ";
            if (wind.Contains("000"))
                wind = wind.Replace("000", "360");

            // Read only; the aircraft was registered when it joined. Position 1 says nothing.
            int position = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            // Position 3 gives "number " plus NumberToWords(3) followed by ", ". Position 1, or
            // any lower value, adds nothing, so the transmission goes straight from the callsign
            // to the wind.
            string numberText = position > 1 ? "number " + StringUtilities.NumberToWords(position) + ", " : "";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", " + numberText + wind + "runway " + tsRunway.text + ", " + clearanceText + ".",
                callsignSpoken + ", " + numberText + wind + "runway " + tsRunway.speak + ", " + clearanceText + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", StringUtilities.CapitalizeFirstInSentence(clearanceText));
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            // Two info box items, the capitalised clearance text and the runway, are added, and
            // the set is marked non-additive.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Runway " + tsRunway.text + ", " + clearanceText + ", " + callsignText + ".",
                "Runway " + tsRunway.speak + ", " + clearanceText + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // The runway's spoken form is the keyword, under RunwayExact. A null spoken form is
            // passed as an empty string rather than null.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
        }
    }
}
