
/*
 * Builds the controller's reply when an arrival checks in: the approach to expect, the destination
 * altimeter and, in some cases, a note that the current ATIS information differs. GenerateScript
 * takes the assigned runway, the destination airport's METAR and ATIS letter, and the controller's
 * phraseology region, and makes matching display text and spoken forms. After the script is built
 * it adds Approach and altimeter rows to the info box. OnScriptComplete marks radar contact as
 * spoken and asks the controller to re-evaluate its actions for this aircraft.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives an arrival checking in its approach, runway and altimeter.
    /// </summary>
    public class TraconApproachInstructionScript : ScriptGenerator
    {
        /// <summary>
        /// When true, the transmission leaves out the leading facility name.
        /// </summary>
        private bool isCommand;
        /// <summary>
        /// Only an explicit false adds the ATIS clause; both null and true leave it out.
        /// </summary>
        private bool? atisRecognized;

        public TraconApproachInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool? atisRecognized) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.atisRecognized = atisRecognized;
        }

        public override Script GenerateScript()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            Airport destAirport = TargetAircraft.ReturnDestAirport();
            Phraseology region = ControllerAI.Region;
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(af.assignedRunway, region);
            TextSpeakPhrase approach = ReturnApproachPhrase();
            (string altimeterTitle, TextSpeakPhrase altimeter) = StringUtilities.ReturnAltimeterParsed(destAirport.metar, region);
            // Text and speech use separate airport fields, so the display shows the letter and the
            // voice says its phonetic form.
            string atisText = atisRecognized == false ? $", information {destAirport.atisInformationLetter} is current" : string.Empty;
            string atisSpeak = atisRecognized == false ? $", information {destAirport.atisInformationPhonetic} is current" : string.Empty;
            // When not a command, the reply opens with the facility name and a comma, for example
            // "NAME, expect ...".
            string contact = isCommand ? string.Empty : $"{ControllerAI.CommDetails.commName}, ";
            // The readback phrase drops the facility prefix and the ATIS clause; the spoken runway
            // goes along as the keyword under RunwayExact.
            Script script = NewInstruction(
                new TextSpeakPhrase($"{contact}expect {approach.text}, {altimeter.text}{atisText}", $"{contact}expect {approach.speak}, {altimeter.speak}{atisSpeak}"),
                new TextSpeakPhrase($"Expect {approach.text}, {altimeter.text}", $"expect {approach.speak}, {altimeter.speak}"),
                runway.speak, KeywordParseRule.RunwayExact);
            atcComm.infoBoxItemData.NewInfoBoxItem("Approach", approach.text);
            // The label comes from the altimeter parser, so it follows the region's altimeter
            // format and is not fixed.
            atcComm.infoBoxItemData.NewInfoBoxItem(altimeterTitle, altimeter.text);
            return script;
        }

        public override void OnScriptComplete()
        {
            // Radar contact counts as spoken only once the exchange completes, and the refresh
            // lets the controller offer its next actions.
            TargetAircraft.AircraftStateFlags.hasSpokenRadarContact = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
