
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Sends around an aircraft that has not reported the field in sight.
    /// </summary>
    public class TraconInitiateGoAroundScript : ScriptGenerator
    {
        public TraconInitiateGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            int altitude = ScriptCommon.ReturnGoAroundAltitude(TargetAircraft);
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(altitude, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            TargetAircraft.AircraftStateFlags.lastSpokenAltitude = altitude;
            TextSpeakPhrase alt = ReturnAltitudePhrase(altitude);
            string climb = ControllerAI.Region == Phraseology.FAA ? "climb and maintain" : "climb to";
            TextSpeakPhrase approach = ReturnApproachPhrase();
            return NewInstruction(new TextSpeakPhrase($"field not reported in sight, go around, {climb} {alt.text}, expect vectors for another approach", $"field not reported in sight, go around, {climb} {alt.speak}, expect vectors for another approach"),
                new TextSpeakPhrase($"Going around, {climb} {alt.text}", $"going around, {climb} {alt.speak}"), "go", KeywordParseRule.Exact);
        }
    }
}
