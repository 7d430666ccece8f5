/*
 * Supplies US wording to the shared arrival taxi base: the question "say intentions, parking or
 * closed traffic?" and the phrase "for closed traffic".
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ArrivalRequestTaxiScript : VFR_ArrivalRequestTaxiScriptBase
    {
        public US_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, "say intentions, parking or closed traffic?", "for closed traffic")
        {
        }
    }
}
