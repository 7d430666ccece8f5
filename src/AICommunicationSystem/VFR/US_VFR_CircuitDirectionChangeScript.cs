/*
 * Gives the shared circuit direction change its US wording: the phrase "make <direction> closed
 * traffic" and the shorter "closed traffic", both passed to the base class.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_CircuitDirectionChangeScript : VFR_CircuitDirectionChangeScriptBase
    {
        public US_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection)
            : base(targetAircraft, controllerAI, isProxy, newDirection, $"make {newDirection} closed traffic", "closed traffic")
        {
        }
    }
}
