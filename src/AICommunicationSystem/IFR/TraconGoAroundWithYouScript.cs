
/*
 * Answers an aircraft that checks in after a go-around. It assigns the go-around altitude through
 * the base class, says "radar contact" and the climb, and tells the pilot to expect vectors for
 * the approach.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers an aircraft checking in after a go-around.
    /// </summary>
    public class TraconGoAroundWithYouScript : ScriptGenerator
    {
        /// <summary>
        /// The sense matches the other TRACON scripts: true leaves out the facility name.
        /// </summary>
        private bool isCommand;

        public TraconGoAroundWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            // AssignAltitude both applies the altitude and returns its phrase. The same phrase
            // feeds the instruction, the readback and the NumericExact keyword.
            TextSpeakPhrase alt = AssignAltitude(ScriptCommon.ReturnGoAroundAltitude(TargetAircraft));
            string climb = ClimbWords;
            TextSpeakPhrase approach = ReturnApproachPhrase();
            string contact = isCommand ? "radar contact" : $"{ControllerAI.CommDetails.commName}, radar contact";
            return NewInstruction(new TextSpeakPhrase($"{contact}, {climb} {alt.text}, expect vectors for the {approach.text}", $"{contact}, {climb} {alt.speak}, expect vectors for the {approach.speak}"),
                new TextSpeakPhrase($"{StringUtilities.CapitalizeFirstInSentence(climb)} {alt.text}", $"{climb} {alt.speak}"), alt.text, KeywordParseRule.NumericExact);
        }
    }
}
