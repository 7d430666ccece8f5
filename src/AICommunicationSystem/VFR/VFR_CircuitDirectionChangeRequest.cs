/*
 * A request type for a circuit direction change; it carries only the aircraft.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_CircuitDirectionChangeRequest : AtcRequestBase
    {
        public VFR_CircuitDirectionChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
