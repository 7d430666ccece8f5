/*
 * Supplies Australian wording to the shared player go-around base. For circuitDirection "right",
 * the phrase passed is "make right circuit", with "circuit" as the final string.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_PlayerGoAroundScript : VFR_PlayerGoAroundScriptBase
    {
        public AU_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string runwayId)
            : base(targetAircraft, controllerAI, isProxy, circuitDirection, runwayId, $"make {circuitDirection} circuit", "circuit")
        {
        }
    }
}
