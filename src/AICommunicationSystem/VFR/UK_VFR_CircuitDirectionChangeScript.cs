/*
 * Supplies UK wording to the shared circuit direction change base. For newDirection "left", the
 * reply is "roger, left hand circuit", with "hand circuit" as the final string.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_CircuitDirectionChangeScript : VFR_CircuitDirectionChangeScriptBase
    {
        public UK_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection)
            : base(targetAircraft, controllerAI, isProxy, newDirection, $"roger, {newDirection} hand circuit", "hand circuit")
        {
        }
    }
}
