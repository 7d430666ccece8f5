/*
 * Tells an aircraft that there is no frequency for the named unit and that it should remain on the
 * current one. The exchange is built by hand: a controller transmission and a pilot
 * acknowledgement, both with their text fixed here. It passes no keyword, adds no info box entry
 * and issues no radio retune, so the aircraft stays where it is.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft that the next unit has no frequency, naming that unit.
    /// </summary>
    public class GenericNoFrequencyScript : ScriptGenerator
    {
        private string frequencyName;

        public GenericNoFrequencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string frequencyName) : base(targetAircraft, controllerAI, isProxy)
        {
            this.frequencyName = frequencyName;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, no {frequencyName} frequency available, remain this frequency.",
                $"{callsignSpoken}, no {frequencyName} frequency available, remain this frequency.");
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction, true,
                $"Remain this frequency, {callsignText}.", $"Remain this frequency, {callsignSpoken}.");
            return script;
        }
    }
}
