/*
 * Supplies UK wording to the shared arrival taxi base: the question "say intentions, parking or
 * circuits?" and the phrase "for circuits".
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ArrivalRequestTaxiScript : VFR_ArrivalRequestTaxiScriptBase
    {
        public UK_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, "say intentions, parking or circuits?", "for circuits")
        {
        }
    }
}
