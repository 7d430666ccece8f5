/*
 * A request type for a frequency change; it carries only the aircraft.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_FrequencyChangeRequest : AtcRequestBase
    {
        public VFR_FrequencyChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
