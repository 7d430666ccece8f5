
/*
 * Tells an arrival which descent procedure and runway to expect, and fixes its assigned runway in
 * the process. The runway comes from the flight plan's validated destination runway and is written
 * to the state flags before any phrase is built, so later scripts that read assignedRunway see
 * this choice. ScriptCommon supplies the phrase, and every data entry it returns becomes its own
 * info box item.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft the arrival and runway to expect.
    /// </summary>
    public class ExpectStarInstructionScript : ScriptGenerator
    {
        public ExpectStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            Airport destAirport = TargetAircraft.ReturnDestAirport();
            // The out value from validation is discarded; only the returned runway is kept.
            af.assignedRunway = TargetAircraft.FlightPlan.GetAndValidateDestRunway(TargetAircraft, ControllerAI.CommonData, out _);
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(af.assignedRunway, ControllerAI.Region);
            (string text, string speak, var data) = ScriptCommon.ReturnInitialDescentInstruction(TargetAircraft, destAirport, runway, ControllerAI.CommonData);
            Script script = NewInstruction(new TextSpeakPhrase("expect " + text, "expect " + speak), new TextSpeakPhrase("Expect " + text, "expect " + speak), runway.speak, KeywordParseRule.RunwayExact);
            data.ForEach(d => atcComm.infoBoxItemData.NewInfoBoxItem(d.title, d.info));
            return script;
        }
    }
}
