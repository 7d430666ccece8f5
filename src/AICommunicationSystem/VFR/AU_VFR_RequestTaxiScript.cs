namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Australian reply to a taxi request without an intention: "say intentions".
    /// </summary>
    public class AU_VFR_RequestTaxiScript : VFR_RequestTaxiScriptBase
    {
        public AU_VFR_RequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, false, true, "say intentions", "confirm circuits or departure")
        {
        }
    }
}
