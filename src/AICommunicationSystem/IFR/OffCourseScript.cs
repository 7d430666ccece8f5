using System;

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

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
