/*
 * The ways a VFR arrival can join the circuit: downwind, straight in or overhead.
 */
namespace AICommunicationSystem.VFR
{
    public enum VFRJoinType
    {
        Downwind,
        StraightIn,
        Overhead
    }
}
