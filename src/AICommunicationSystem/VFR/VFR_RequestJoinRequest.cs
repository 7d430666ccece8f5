/*
 * A request type that carries only the aircraft given to its base.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_RequestJoinRequest : AtcRequestBase
    {
        public VFR_RequestJoinRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
