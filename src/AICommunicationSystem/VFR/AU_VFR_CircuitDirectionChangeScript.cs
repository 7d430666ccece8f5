/*
 * Supplies the Australian "make left/right circuit" wording and the "circuit" phrase to the base
 * class for a circuit direction change.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_CircuitDirectionChangeScript : VFR_CircuitDirectionChangeScriptBase
    {
        public AU_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string newDirection)
            : base(targetAircraft, controllerAI, isProxy, newDirection, $"make {newDirection} circuit", "circuit")
        {
        }
    }
}
