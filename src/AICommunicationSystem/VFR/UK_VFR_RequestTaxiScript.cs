namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK reply to a taxi request without an intention: the full callsign, the greeting, "report your intentions".
    /// </summary>
    public class UK_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public UK_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, true, true, "report your intentions", "say intentions, circuits or departure")
        {
        }
    }
}
