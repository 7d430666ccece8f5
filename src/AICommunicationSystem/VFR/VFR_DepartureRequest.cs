/*
 * A request type for a departure; it carries only the aircraft.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureRequest : AtcRequestBase
    {
        public VFR_DepartureRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
