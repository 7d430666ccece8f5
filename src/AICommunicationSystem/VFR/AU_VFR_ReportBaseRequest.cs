/*
 * Request returned when an Australian downwind intention is chosen.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportBaseRequest : AtcRequestBase
    {
        public AU_VFR_ReportBaseRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
