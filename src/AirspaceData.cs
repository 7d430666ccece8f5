/*
 * Looks up the en-route centre sector whose latitude and longitude box contains a coordinate. It
 * reads the center table and returns the first matching row as a FrequencyCenter placed at the
 * middle of that box.
 */
using System.Collections.Generic;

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
        // Stays default when no row matches, so callers get an empty FrequencyCenter instead of an
        // exception.
        FrequencyCenter center = default;
        Dictionary<string, object> parameters = new Dictionary<string, object> { { "$lat", coord.latitude }, { "$lon", coord.longitude }, { "$frequency", frequency } };
        using (DatabaseConnection connection = new DatabaseConnection())
        {
            // The frequency test allows a gap below 0.001, so 124.35 matches a stored 124.3505.
            // LIMIT 1 means that where boxes overlap, only one of the rows is returned.
            connection.ExecuteQuery("SELECT frequency, ident, callsign, cpdlc_logon, (min_laty + max_laty) / 2, (min_lonx + max_lonx) / 2 FROM center " +
                "WHERE $lat BETWEEN min_laty AND max_laty AND $lon BETWEEN min_lonx AND max_lonx AND ($frequency = 0 OR abs(frequency - $frequency) < 0.001) LIMIT 1", record =>
            {
                center = new FrequencyCenter
                {
                    Frequency = record.GetDouble(0),
                    RemoteName = record.GetString(1),
                    CallSign = record.GetString(2),
                    CpdlcLogonCode = record.GetString(3),
                    Coords = new WorldCoordinate(record.GetDouble(4), record.GetDouble(5))
                };
            }, parameters);
        }

        return center;
    }
}
