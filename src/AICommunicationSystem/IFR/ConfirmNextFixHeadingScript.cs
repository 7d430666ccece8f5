
/*
 * Answers an aircraft that asks where to go. It gives the current waypoint and the heading to it
 * from OffCourseScript.ReturnBearingTo, which is the magnetic bearing from the aircraft's present
 * position rounded to 5 degrees. The readback repeats the fix and heading, and no parse keyword is
 * passed.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives the next fix and heading to an aircraft that asks for them.
    /// </summary>
    public class ConfirmNextFixHeadingScript : ScriptGenerator
    {
        private bool isCommand;

        public ConfirmNextFixHeadingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            Waypoint fix = TargetAircraft.WaypointPath.CurrentWaypoint;
            TextSpeakPhrase heading = ReturnHeadingPhrase(OffCourseScript.ReturnBearingTo(TargetAircraft, fix));
            return NewInstruction(new TextSpeakPhrase($"your next fix is {fix.nameId}, {heading.text}", $"your next fix is {fix.nameSpoken}, {heading.speak}"),
                new TextSpeakPhrase($"Next fix {fix.nameId}, {heading.text}", $"next fix {fix.nameSpoken}, {heading.speak}"));
        }
    }
}
