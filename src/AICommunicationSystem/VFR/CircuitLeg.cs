/*
 * Circuit legs in flying order, with None as the default value.
 */
namespace AICommunicationSystem.VFR
{
    public enum CircuitLeg
    {
        None,
        Upwind,
        Crosswind,
        Downwind,
        Base,
        Final
    }
}
