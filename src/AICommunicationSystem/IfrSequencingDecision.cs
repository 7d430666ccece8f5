namespace AICommunicationSystem
{
    /// <summary>
    /// How a circuit aircraft is sequenced against IFR arrivals.
    /// </summary>
    public enum IfrSequencingDecision
    {
        NoThreat,
        VfrPriority,
        FollowIfr,
        RunwayOccupied
    }
}
