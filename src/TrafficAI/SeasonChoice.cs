namespace TrafficAI
{
    /// <summary>
    /// Traffic season setting; any other index picks the season from the sim date.
    /// </summary>
    public enum SeasonChoice
    {
        Automatic,
        Summer,
        Winter
    }
}
