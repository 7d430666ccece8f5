
/*
 * Sends around an aircraft that has not reported the field in sight. It assigns the go-around
 * altitude, orders the climb and tells the pilot to expect another approach.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Sends around an aircraft that has not reported the field in sight.
    /// </summary>
    public class TraconInitiateGoAroundScript : ScriptGenerator
    {
        public TraconInitiateGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // The altitude is assigned when the script is generated, so the state changes even
            // before the pilot reads it back.
            TextSpeakPhrase alt = AssignAltitude(ScriptCommon.ReturnGoAroundAltitude(TargetAircraft));
            string climb = ClimbWords;
            // The readback is matched only on the word "go" with the Exact rule, not on the
            // altitude.
            return NewInstruction(new TextSpeakPhrase($"field not reported in sight, go around, {climb} {alt.text}, expect vectors for another approach", $"field not reported in sight, go around, {climb} {alt.speak}, expect vectors for another approach"),
                new TextSpeakPhrase($"Going around, {climb} {alt.text}", $"going around, {climb} {alt.speak}"), "go", KeywordParseRule.Exact);
        }
    }
}
