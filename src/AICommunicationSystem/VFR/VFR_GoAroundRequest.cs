/*
 * A request type for a go-around; it carries only the aircraft.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_GoAroundRequest : AtcRequestBase
    {
        public VFR_GoAroundRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
