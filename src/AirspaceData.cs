using System;

/// <summary>
/// Lookups of the en-route airspace sectors.
/// </summary>
public static class AirspaceData
{
    /// <summary>
    /// The centre sector covering the coordinate; a frequency of 0 means any frequency.
    /// </summary>
    public static FrequencyCenter GetFrequencyCenter(WorldCoordinate coord, double frequency)
    {
        throw new NotImplementedException("issue 4");
    }
}
