namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US reply to a taxi request without an intention: closed traffic or departing the area.
    /// </summary>
    public class US_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public US_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            string unit = ControllerAI.CommDetails.commName;
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {unit}, say intentions.",
                $"{callsignSpoken}, {unit}, say intentions.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {unit}, verify closed traffic or departing the area.",
                $"{callsignSpoken}, {unit}, verify closed traffic or departing the area.");
            return script;
        }
    }
}
