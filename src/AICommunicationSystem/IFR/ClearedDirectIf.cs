using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft direct to the intermediate fix and the altitude to hold.
    /// </summary>
    public class ClearedDirectIf : ScriptGenerator
    {
        private Waypoint clearedToWaypoint;
        private Waypoint currentWaypoint;
        private int clearedAltitude;
        private bool lastInFpIsFirstInApproach;
        private bool isProcedureIfRangeCheck;

        public ClearedDirectIf(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint clearedToWaypoint, Waypoint currentWaypoint, int clearedAltitude, bool lastInFpIsFirstInApproach, bool isProcedureIfRangeCheck) : base(targetAircraft, controllerAI, isProxy)
        {
            this.clearedToWaypoint = clearedToWaypoint;
            this.currentWaypoint = currentWaypoint;
            this.clearedAltitude = clearedAltitude;
            this.lastInFpIsFirstInApproach = lastInFpIsFirstInApproach;
            this.isProcedureIfRangeCheck = isProcedureIfRangeCheck;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
