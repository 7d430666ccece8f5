/*
 * Gives the shared player go-around its US wording: "make <direction> closed traffic" and the
 * shorter "closed traffic", passed to the base class together with the runway.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_PlayerGoAroundScript : VFR_PlayerGoAroundScriptBase
    {
        public US_VFR_PlayerGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string runwayId)
            : base(targetAircraft, controllerAI, isProxy, circuitDirection, runwayId, $"make {circuitDirection} closed traffic", "closed traffic")
        {
        }
    }
}
