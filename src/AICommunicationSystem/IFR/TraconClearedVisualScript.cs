
/*
 * Gives the visual approach clearance for the aircraft's assigned runway and names that runway in
 * the region's phraseology.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft that reports the field in sight for the visual approach.
    /// </summary>
    public class TraconClearedVisualScript : ScriptGenerator
    {
        public TraconClearedVisualScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            TextSpeakPhrase clearance = new TextSpeakPhrase($"cleared visual approach runway {runway.text}", $"cleared visual approach runway {runway.speak}");
            // The readback repeats the clearance with its first letter capitalised for display and
            // keeps the same speech; the spoken runway is passed with RunwayExact.
            return NewInstruction(clearance, new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(clearance.text), clearance.speak), runway.speak, KeywordParseRule.RunwayExact);
        }
    }
}
