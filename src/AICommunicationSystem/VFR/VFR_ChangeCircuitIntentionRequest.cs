/*
 * A request type for changing circuit intention; it carries only the aircraft.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_ChangeCircuitIntentionRequest : AtcRequestBase
    {
        public VFR_ChangeCircuitIntentionRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
