/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ReportOverheadRequest : AtcRequestBase
    {
        public VFR_ReportOverheadRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
