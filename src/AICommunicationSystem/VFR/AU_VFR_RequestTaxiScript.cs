namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian reply to a taxi request without an intention: "say intentions".
    /// </summary>
    public class AU_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public AU_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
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
                $"{callsignText},{greetSuffix} {unit}, say intentions.",
                $"{callsignSpoken},{greetSuffix} {unit}, say intentions.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {unit}, confirm circuits or departure.",
                $"{callsignSpoken}, {unit}, confirm circuits or departure.");
            return script;
        }
    }
}
