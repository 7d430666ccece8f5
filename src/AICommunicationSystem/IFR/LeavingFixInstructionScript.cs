
/*
 * Tells an aircraft which heading to fly after its current waypoint, taken from that waypoint's
 * leavingHeading, and to expect vectors.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Announces the manual turn leg after a fix.
    /// </summary>
    public class LeavingFixInstructionScript : ScriptGenerator
    {
        public LeavingFixInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Waypoint fix = TargetAircraft.WaypointPath.CurrentWaypoint;
            TextSpeakPhrase h = ReturnHeadingPhrase(fix.leavingHeading);
            // The keyword is the leaving heading padded to three digits, e.g. 90 becomes "090",
            // matched with NumericExact.
            return NewInstruction(new TextSpeakPhrase($"after {fix.nameId} fly {h.text}, expect vectors", $"after {fix.nameSpoken} fly {h.speak}, expect vectors"),
                new TextSpeakPhrase($"After {fix.nameId} {h.text}", $"after {fix.nameSpoken} {h.speak}"), fix.leavingHeading.ToString("000"), KeywordParseRule.NumericExact);
        }
    }
}
