
/*
 * Broadcasts to all stations that a new ATIS is current, together with the altimeter setting
 * parsed from the airport's METAR. The script has only a controller transmission and no pilot
 * reply. The text form uses the ATIS letter, the spoken form uses its phonetic word, and the
 * letter also goes into the info box.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Broadcasts to all aircraft that a new ATIS is current.
    /// </summary>
    public class NewAtisCycleBroadcastScript : ScriptGenerator
    {
        public NewAtisCycleBroadcastScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Airport airport = ControllerAI.Airport;
            (_, TextSpeakPhrase altimeter) = StringUtilities.ReturnAltimeterParsed(airport.metar, ControllerAI.Region);
            string name = WordConverter.FormatAirportName(airport.name);
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"All stations, {name} information {airport.atisInformationLetter} is now current, {altimeter.text}.",
                $"All stations, {name} information {airport.atisInformationPhonetic} is now current, {altimeter.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("ATIS", airport.atisInformationLetter);
            return script;
        }
    }
}
