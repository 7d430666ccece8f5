
/*
 * Issues an approach clearance that sends the aircraft direct to currentWaypoint with a crossing
 * altitude, worded 'proceed direct FIX, cross FIX at ALT, cleared APPROACH'. The altitude and
 * approach phrases come from the base class helpers AssignAltitude and ReturnApproachPhrase. Two
 * info box entries record the fix and the approach.
 */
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

        public override Script GenerateScript()
        {
            TextSpeakPhrase alt = AssignAltitude(clearedAltitude);
            TextSpeakPhrase approach = ReturnApproachPhrase();
            // Only the spoken form of the runway is used, as the readback keyword matched with
            // RunwayExact.
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            TextSpeakPhrase clearance = new TextSpeakPhrase($"direct {currentWaypoint.nameId}, cross {currentWaypoint.nameId} at {alt.text}, cleared {approach.text}",
                $"direct {currentWaypoint.nameSpoken}, cross {currentWaypoint.nameSpoken} at {alt.speak}, cleared {approach.speak}");
            // The readback is the clearance without 'proceed'. CapitalizeFirstInSentence is
            // applied to the text form only, and the spoken form is used as built, e.g. controller
            // 'proceed direct FIX, cross FIX at ALT, cleared APPROACH' and readback text 'Direct
            // FIX, cross FIX at ALT, cleared APPROACH'.
            Script script = NewInstruction(new TextSpeakPhrase("proceed " + clearance.text, "proceed " + clearance.speak), new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(clearance.text), clearance.speak), runway.speak, KeywordParseRule.RunwayExact);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", currentWaypoint.nameId);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Approach", approach.text);
            return script;
        }
    }
}
