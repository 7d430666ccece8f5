/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportFinalRequest : AtcRequestBase
    {
        public VFR_ReportFinalRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
