/*
 * Tells an aircraft that has called without a flight plan to file one and call again, naming this
 * controller's unit. The script holds only the controller transmission, with no pilot reply and no
 * info box entry.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft calling without a flight plan that none is on file.
    /// </summary>
    public class NoFlightPlanScript : ScriptGenerator
    {
        public NoFlightPlanScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {ControllerAI.CommDetails.commName}, I have no flight plan on file for you, file a flight plan and call again.",
                $"{callsignSpoken}, {ControllerAI.CommDetails.commName}, I have no flight plan on file for you, file a flight plan and call again.");
            return script;
        }
    }
}
