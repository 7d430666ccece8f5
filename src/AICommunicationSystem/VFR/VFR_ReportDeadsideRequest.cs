/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportDeadsideRequest : AtcRequestBase
    {
        public VFR_ReportDeadsideRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
