namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK reply to a taxi request without an intention: the full callsign, the greeting, "report your intentions".
    /// </summary>
    public class UK_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public UK_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            string greeting = ScriptCommon.Greeting(ControllerAI.CommonData);
            string greetSuffix = !string.IsNullOrEmpty(greeting) ? " " + greeting : "";
            string unit = ControllerAI.CommDetails.commName;
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignTextFull},{greetSuffix} {unit}, report your intentions.",
                $"{callsignSpokenFull},{greetSuffix} {unit}, report your intentions.");
            atcComm.transmission.NewPhrase(
                $"{callsignTextFull}, {unit}, say intentions, circuits or departure.",
                $"{callsignSpokenFull}, {unit}, say intentions, circuits or departure.");
            return script;
        }
    }
}
