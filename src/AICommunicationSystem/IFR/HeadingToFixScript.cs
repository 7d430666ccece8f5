
/*
 * Tells an aircraft the heading to fly to its current waypoint, worded 'fly HEADING to FIX'. The
 * heading is the rounded magnetic bearing from OffCourseScript.ReturnBearingTo. The readback
 * capitalizes the heading in its text form only and has no parse keyword.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives the heading to the next fix to an aircraft that asks for it.
    /// </summary>
    public class HeadingToFixScript : ScriptGenerator
    {
        private bool isCommand;

        public HeadingToFixScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            Waypoint fix = TargetAircraft.WaypointPath.CurrentWaypoint;
            TextSpeakPhrase heading = ReturnHeadingPhrase(OffCourseScript.ReturnBearingTo(TargetAircraft, fix));
            return NewInstruction(new TextSpeakPhrase($"fly {heading.text} to {fix.nameId}", $"fly {heading.speak} to {fix.nameSpoken}"),
                new TextSpeakPhrase($"{StringUtilities.CapitalizeFirstInSentence(heading.text)} to {fix.nameId}", $"{heading.speak} to {fix.nameSpoken}"));
        }
    }
}
