/*
 * Builds the controller's reply after a pilot changes circuit intention, with subclasses supplying
 * the acknowledgement text and, if they wish, ClearanceText. GenerateScript reads the aircraft's
 * state flags. If a landing clearance is held, it reissues a runway clearance and expects a
 * readback that names the runway; otherwise it acknowledges the new intention and expects "Wilco".
 * Both branches show the intention in the info box, and completion refreshes the aircraft's
 * actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Answer to a change of circuit intention: a new clearance when one was given, else an acknowledgement.
    /// </summary>
    public abstract class VFR_ChangeIntentionScriptBase : ScriptGenerator
    {
        private readonly string acknowledgement;

        protected VFR_ChangeIntentionScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string acknowledgement)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.acknowledgement = acknowledgement;
        }

        /// <summary>
        /// The default wording comes from the current landing intention; subclasses can override it
        /// with regional phrasing.
        /// </summary>
        protected virtual string ClearanceText()
        {
            return ScriptCommon.GetVFRIntentionClearanceText(TargetAircraft.AircraftStateFlags.vfrLandingIntention);
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // The intention words come from the US helper for every region and are spoken only in
            // the acknowledgement branch.
            string intention = US_VFR_ReportDownwindIntentionAction.IntentionWords(flags.vfrLandingIntention);

            atcComm = script.NewAtcCommunication();
            pilotComm = script.NewPilotCommunication();
            if (flags.hasLandingClearance)
            {
                // A clearance already given is replaced by one for the new intention.
                string clearance = ClearanceText();
                TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(flags.assignedRunway, ControllerAI.Region);
                atcComm.transmission.NewPhrase($"{callsignText}, runway {tsRunway.text}, {clearance}.", $"{callsignSpoken}, runway {tsRunway.speak}, {clearance}.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", StringUtilities.CapitalizeFirstInSentence(clearance));
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Runway {tsRunway.text}, {clearance}, {callsignText}.", $"Runway {tsRunway.speak}, {clearance}, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                // The readback must contain the runway; a null spoken runway is passed as an empty
                // string.
                evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
                // The controller phrase tied to this evaluator asks the pilot to confirm the
                // runway.
                evaluator.atcResponse.NewPhrase("confirm runway " + tsRunway.text, "confirm runway " + tsRunway.speak);
            }
            else
            {
                // Example: an acknowledgement of "roger" and intention words of "full stop" give
                // "CALLSIGN, roger, full stop.".
                atcComm.transmission.NewPhrase($"{callsignText}, {acknowledgement}, {intention}.", $"{callsignSpoken}, {acknowledgement}, {intention}.");
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Wilco, {callsignText}.", $"Wilco, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Intention", flags.vfrLandingIntentionText);
            return script;
        }

        public override void OnScriptComplete()
        {
            // Refreshing lets the action list follow the changed intention.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
