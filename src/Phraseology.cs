/// <summary>
/// Phraseology family of a region.
/// </summary>
public enum Phraseology
{
    ICAO,
    FAA
}
