using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft direct to the initial approach fix and the altitude to hold.
    /// </summary>
    public class ClearedDirectIaf : ScriptGenerator
    {
        private Waypoint currentWaypoint;
        private int clearedAltitude;
        private bool lastInFpIsFirstInApproach;

        public ClearedDirectIaf(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint currentWaypoint, int clearedAltitude, bool lastInFpIsFirstInApproach) : base(targetAircraft, controllerAI, isProxy)
        {
            this.currentWaypoint = currentWaypoint;
            this.clearedAltitude = clearedAltitude;
            this.lastInFpIsFirstInApproach = lastInFpIsFirstInApproach;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
