using System;

/// <summary>
/// Terrain elevation in feet from the simulator's terrain; negative when there is no data.
/// </summary>
public static class TerrainWrapper
{
    public static int GetElevation(WorldCoordinate coord)
    {
        throw new NotImplementedException("issue 4");
    }

    public static int GetMaxElevationBetweenWorldCoords(WorldCoordinate start, WorldCoordinate end)
    {
        throw new NotImplementedException("issue 4");
    }

    public static int GetMaxElevationInRadius(WorldCoordinate center, int radiusNm)
    {
        throw new NotImplementedException("issue 4");
    }
}
