/*
 * Supplies UK wording to the shared player go-around base. For circuitDirection "right", the
 * phrase passed is "right hand circuit", with "hand circuit" as the final string.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_PlayerGoAroundScript : VFR_PlayerGoAroundScriptBase
    {
        public UK_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string runwayId)
            : base(targetAircraft, controllerAI, isProxy, circuitDirection, runwayId, $"{circuitDirection} hand circuit", "hand circuit")
        {
        }
    }
}
