/*
 * Warns an aircraft that it appears off course and gives it a heading direct to a waypoint. The
 * static ReturnBearingTo turns the aircraft's position into a magnetic heading and is also used by
 * the next-fix and heading-to-fix scripts.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Warns an aircraft that has drifted off its flight plan leg.
    /// </summary>
    public class OffCourseScript : ScriptGenerator
    {
        private Waypoint currentWaypoint;

        public OffCourseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint currentWaypoint) : base(targetAircraft, controllerAI, isProxy)
        {
            this.currentWaypoint = currentWaypoint;
        }

        public override Script GenerateScript()
        {
            TextSpeakPhrase heading = ReturnHeadingPhrase(ReturnBearingTo(TargetAircraft, currentWaypoint));
            return NewInstruction(new TextSpeakPhrase($"you appear off course, fly {heading.text}, direct {currentWaypoint.nameId}", $"you appear off course, fly {heading.speak}, direct {currentWaypoint.nameSpoken}"),
                new TextSpeakPhrase($"{StringUtilities.CapitalizeFirstInSentence(heading.text)}, direct {currentWaypoint.nameId}", $"{heading.speak}, direct {currentWaypoint.nameSpoken}"));
        }

        /// <summary>
        /// The magnetic heading from the aircraft to the fix, rounded to 5 degrees.
        /// </summary>
        public static int ReturnBearingTo(Aircraft aircraft, Waypoint waypoint)
        {
            // Without a destination airport the declination falls back to 0.
            float declination = aircraft.ReturnDestAirport()?.magneticDeclination ?? 0f;
            // The bearing is rounded to the nearest multiple of 5, e.g. 93.4 / 5 = 18.68 rounds to
            // 19, giving 95, and 92.4 / 5 = 18.48 rounds to 18, giving 90.
            int heading = Mathf.RoundToInt(PositionUtilities.ReturnBearingToPosition(waypoint.worldPos.Position, aircraft.WorldPosition.Position, declination) / 5f) * 5;
            // A rounded result of 0 or less has 360 added, e.g. a bearing of 1.5 rounds to 0 and
            // is reported as 360, so north is never given as 0.
            return heading <= 0 ? heading + 360 : heading;
        }
    }
}
