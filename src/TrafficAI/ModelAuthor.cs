namespace TrafficAI
{
    /// <summary>
    /// Source package of a traffic model.
    /// </summary>
    public enum ModelAuthor
    {
        FSLTL,
        AIG,
        JF,
        BravoATG
    }
}
