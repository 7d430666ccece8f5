/*
 * A request type for an intersection departure; it carries only the aircraft.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_IntersectionDepartureRequest : AtcRequestBase
    {
        public VFR_IntersectionDepartureRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
