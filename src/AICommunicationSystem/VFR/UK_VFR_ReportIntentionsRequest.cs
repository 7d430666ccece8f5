/*
 * Request returned when a UK circuit intention is chosen.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionsRequest : AtcRequestBase
    {
        public UK_VFR_ReportIntentionsRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
