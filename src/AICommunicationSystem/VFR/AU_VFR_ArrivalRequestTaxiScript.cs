/*
 * Supplies the Australian wording for the arrival taxi request: the question about parking or
 * further circuits, and the "for circuits" phrase, passed to the base class.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ArrivalRequestTaxiScript : VFR_ArrivalRequestTaxiScriptBase
    {
        public AU_VFR_ArrivalRequestTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, "confirm parking or further circuits?", "for circuits")
        {
        }
    }
}
