/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportDownwindRequest : AtcRequestBase
    {
        public VFR_ReportDownwindRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
