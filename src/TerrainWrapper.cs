using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Terrain elevation in feet, taken as the field elevation of the nearest airport in the nav
/// database within 30 nm; negative when there is no data.
/// </summary>
public static class TerrainWrapper
{
    private const double coverageNm = 30d;
    private static List<(WorldCoordinate coord, int elevation)> fields;

    private static List<(WorldCoordinate coord, int elevation)> ReturnFields()
    {
        if (fields == null)
        {
            List<(WorldCoordinate, int)> read = new List<(WorldCoordinate, int)>();
            if (File.Exists(Constants.navDatabasePath))
            {
                using (DatabaseConnection connection = new DatabaseConnection())
                {
                    connection.ExecuteQuery("SELECT laty, lonx, altitude FROM airport", record => read.Add((new WorldCoordinate(record.GetDouble(0), record.GetDouble(1)), record.GetInt32(2))));
                }
            }

            fields = read;
        }

        return fields;
    }

    public static int GetElevation(WorldCoordinate coord)
    {
        int elevation = -1;
        double closest = coverageNm;
        foreach ((WorldCoordinate fieldCoord, int fieldElevation) in ReturnFields())
        {
            double distance = TransformUtilities.WorldCoordDistanceMiles(coord, fieldCoord);
            if (distance <= closest)
            {
                closest = distance;
                elevation = fieldElevation;
            }
        }

        return elevation;
    }

    /// <summary>
    /// The highest elevation sampled every nautical mile along the line.
    /// </summary>
    public static int GetMaxElevationBetweenWorldCoords(WorldCoordinate start, WorldCoordinate end)
    {
        int samples = Math.Max(1, (int)Math.Ceiling(TransformUtilities.WorldCoordDistanceMiles(start, end)));
        int max = -1;
        for (int i = 0; i <= samples; i++)
        {
            max = Math.Max(max, GetElevation(TransformUtilities.LerpWorldCoordsDouble(start, end, i / (double)samples)));
        }

        return max;
    }

    /// <summary>
    /// The highest of the elevation at the centre and of the airports within the radius.
    /// </summary>
    public static int GetMaxElevationInRadius(WorldCoordinate center, int radiusNm)
    {
        int max = GetElevation(center);
        foreach ((WorldCoordinate fieldCoord, int fieldElevation) in ReturnFields())
        {
            if (TransformUtilities.WorldCoordDistanceMiles(center, fieldCoord) <= radiusNm)
            {
                max = Math.Max(max, fieldElevation);
            }
        }

        return max;
    }
}
