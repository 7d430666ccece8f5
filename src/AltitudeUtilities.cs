using UnityEngine;

/// <summary>
/// Altitude/distance rules of thumb used for planning. Altitudes in feet, distances in nm.
/// </summary>
public static class AltitudeUtilities
{
    private const float defaultDescentMilesPerThousand = 3f;
    // Still-air climb gradients (ft per nm): light aircraft ~500 fpm at 90 kt, airliners ~2000 fpm at 250 kt.
    private const float gaClimbFeetPerMile = 330f;
    private const float climbFeetPerMile = 480f;

    // Chinese metric flight levels in metres, eastbound (000-179) and westbound (180-359).
    private static readonly int[] chineseLevelsEast = { 900, 1500, 2100, 2700, 3300, 3900, 4500, 5100, 5700, 6300, 6900, 7500, 8100, 8900, 9500, 10100, 10700, 11300, 11900, 12500 };
    private static readonly int[] chineseLevelsWest = { 600, 1200, 1800, 2400, 3000, 3600, 4200, 4800, 5400, 6000, 6600, 7200, 7800, 8400, 9200, 9800, 10400, 11000, 11600, 12200 };

    public static bool ReturnWithinAltitude(int altitude, int target, int tolerance)
    {
        return Mathf.Abs(altitude - target) <= tolerance;
    }

    public static float ReturnMilesForDescent(float altitudeDelta, float milesPerThousand)
    {
        return altitudeDelta / 1000f * milesPerThousand;
    }

    public static float ReturnAltitudeDeltaForDescentMiles(float miles, float milesPerThousand)
    {
        return miles / milesPerThousand * 1000f;
    }

    public static float ReturnAltForDescentMiles(int altitude, float miles)
    {
        return altitude - ReturnAltitudeDeltaForDescentMiles(miles, defaultDescentMilesPerThousand);
    }

    public static float ReturnMilesForClimb(int fromAltitude, int toAltitude, AircraftPerformance.AircraftPerformanceData performanceData)
    {
        return (toAltitude - fromAltitude) / ClimbFeetPerMile(performanceData);
    }

    public static float ReturnAltForClimbMiles(int altitude, float miles, AircraftPerformance.AircraftPerformanceData performanceData)
    {
        return altitude + miles * ClimbFeetPerMile(performanceData);
    }

    private static float ClimbFeetPerMile(AircraftPerformance.AircraftPerformanceData performanceData)
    {
        return performanceData.isGA ? gaClimbFeetPerMile : climbFeetPerMile;
    }

    // Nearest Chinese metric level (in feet, rounded down to the hundred) for the direction of
    // flight; a negative heading takes the nearest level either way.
    public static int SnapToChineseLevel(int feet, float heading)
    {
        float meters = feet * 0.3048f;
        int best = 0;
        float bestDiff = float.MaxValue;
        bool anyDirection = heading < 0f;
        bool eastbound = PositionUtilities.NormalizeHeading(heading) < 180f;
        foreach (int[] levels in new[] { chineseLevelsEast, chineseLevelsWest })
        {
            if (!anyDirection && (levels == chineseLevelsEast) != eastbound) { continue; }
            foreach (int level in levels)
            {
                float diff = Mathf.Abs(level - meters);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = level;
                }
            }
        }
        return Mathf.FloorToInt(best / 0.3048f / 100f) * 100;
    }
}
