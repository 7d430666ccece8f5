namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US reply to a taxi request without an intention: closed traffic or departing the area.
    /// </summary>
    public class US_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public US_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, false, false, "say intentions", "verify closed traffic or departing the area")
        {
        }
    }
}
