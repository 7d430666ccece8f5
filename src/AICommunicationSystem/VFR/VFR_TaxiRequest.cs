/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_TaxiRequest : AtcRequestBase
    {
        public VFR_TaxiRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
