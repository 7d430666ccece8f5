/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportTrafficInSightRequest : AtcRequestBase
    {
        public VFR_ReportTrafficInSightRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
