
/*
 * Answers a go-around with a climb to the go-around altitude and vectors for the approach. It can
 * first switch the aircraft into the go-around state. The opening word depends on whether the call
 * was a command, and the readback keeps only the climb and the altitude.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a go-around (on the approach or tower frequency) with the missed-approach instructions.
    /// </summary>
    public class GoAroundContextScript : ScriptGenerator
    {
        private bool isCommand;
        private bool setGoAroundState;

        public GoAroundContextScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool setGoAroundState) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.setGoAroundState = setGoAroundState;
        }

        public override Script GenerateScript()
        {
            // The state change runs only when setGoAroundState is requested and the aircraft is
            // not already going around, so building the script again does not call
            // SetToGoAroundState a second time.
            if (setGoAroundState && !TargetAircraft.AircraftStateFlags.isGoingAround) TargetAircraft.AircraftStateFlags.SetToGoAroundState();
            TextSpeakPhrase alt = AssignAltitude(ScriptCommon.ReturnGoAroundAltitude(TargetAircraft));
            string climb = ClimbWords;
            TextSpeakPhrase approach = ReturnApproachPhrase();
            // isCommand true opens with 'roger', otherwise with 'go around', e.g. 'go around,
            // CLIMB ALT, expect vectors for the APPROACH'.
            string ack = isCommand ? "roger" : "go around";
            // The readback is keyed on the altitude text, matched with NumericExact.
            return NewInstruction(new TextSpeakPhrase($"{ack}, {climb} {alt.text}, expect vectors for the {approach.text}", $"{ack}, {climb} {alt.speak}, expect vectors for the {approach.speak}"),
                new TextSpeakPhrase($"{StringUtilities.CapitalizeFirstInSentence(climb)} {alt.text}", $"{climb} {alt.speak}"), alt.text, KeywordParseRule.NumericExact);
        }
    }
}
