
/*
 * Issues an approach clearance direct to an intermediate fix, worded 'proceed direct FIX, maintain
 * ALT until established, cleared APPROACH'. The fix is clearedToWaypoint unless that equals
 * Waypoint.invalidWaypoint, in which case currentWaypoint is used. Apart from that, the phrases
 * are built as in the initial approach fix clearance: the readback drops 'proceed', and the spoken
 * runway is the parse keyword.
 */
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

        public override Script GenerateScript()
        {
            // For example, if a caller passes Waypoint.invalidWaypoint with currentWaypoint X, the
            // aircraft is cleared direct X. Any other clearedToWaypoint is used as given.
            Waypoint fix = clearedToWaypoint.Equals(Waypoint.invalidWaypoint) ? currentWaypoint : clearedToWaypoint;
            TextSpeakPhrase alt = AssignAltitude(clearedAltitude);
            TextSpeakPhrase approach = ReturnApproachPhrase();
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            // 'Maintain ALT until established' takes the place of the crossing restriction, so the
            // altitude applies until the aircraft joins the approach rather than at the fix.
            TextSpeakPhrase clearance = new TextSpeakPhrase($"direct {fix.nameId}, maintain {alt.text} until established, cleared {approach.text}",
                $"direct {fix.nameSpoken}, maintain {alt.speak} until established, cleared {approach.speak}");
            Script script = NewInstruction(new TextSpeakPhrase("proceed " + clearance.text, "proceed " + clearance.speak), new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(clearance.text), clearance.speak), runway.speak, KeywordParseRule.RunwayExact);
            // The info box shows the fix actually chosen above, which is not always
            // clearedToWaypoint.
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", fix.nameId);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Approach", approach.text);
            return script;
        }
    }
}
