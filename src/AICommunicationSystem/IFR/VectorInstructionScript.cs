using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives a heading, altitude or speed instruction, with an optional crossing restriction.
    /// </summary>
    public class VectorInstructionScript : ScriptGenerator
    {
        private bool heading;
        private bool altitude;
        private bool speed;
        private bool vectorWaypoint;
        private bool isClearedForApproachFix;
        private Waypoint crossingRestriction = Waypoint.invalidWaypoint;

        public VectorInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool heading, bool altitude, bool speed, bool vectorWaypoint, bool isClearedForApproachFix) : base(targetAircraft, controllerAI, isProxy)
        {
            this.heading = heading;
            this.altitude = altitude;
            this.speed = speed;
            this.vectorWaypoint = vectorWaypoint;
            this.isClearedForApproachFix = isClearedForApproachFix;
        }

        /// <summary>
        /// Adds "cross FIX at or above ALT" to the altitude instruction.
        /// </summary>
        public void SetCrossingRestriction(Waypoint waypoint)
        {
            crossingRestriction = waypoint;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
