/*
 * Builds the controller's approval of a circuit direction change and the pilot readback it
 * expects. Subclasses supply the direction, the instruction text and the circuit name used in the
 * readback. The controller gives the instruction and the assigned runway, the info box shows the
 * direction, and the readback must contain the direction word. Completion refreshes the aircraft's
 * actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Answer to a circuit direction change request: the new circuit, in the region's words.
    /// </summary>
    public abstract class VFR_CircuitDirectionChangeScriptBase : ScriptGenerator
    {
        private readonly string newDirection;
        private readonly string circuitInstruction;
        private readonly string circuitName;

        protected VFR_CircuitDirectionChangeScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection, string circuitInstruction, string circuitName)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.newDirection = newDirection;
            this.circuitInstruction = circuitInstruction;
            this.circuitName = circuitName;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            // Only the readback's first letter is capitalised; the keyword and info box use
            // newDirection as given. Example: "right" with circuitName "traffic" gives the
            // readback "Right traffic, CALLSIGN.".
            string dir = StringUtilities.CapitalizeFirstInSentence(newDirection);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {circuitInstruction}, runway {tsRunway.text}.", $"{callsignSpoken}, {circuitInstruction}, runway {tsRunway.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", newDirection);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, $"{dir} {circuitName}, {callsignText}.", $"{dir} {circuitName}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(newDirection, KeywordParseRule.Exact);
            // The phrase the controller uses with this evaluator, e.g. "make right traffic" when
            // newDirection is "right".
            evaluator.atcResponse.NewPhrase("make " + newDirection + " traffic", "make " + newDirection + " traffic");
            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
