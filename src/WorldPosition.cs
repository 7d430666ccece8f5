/*
 * Only the world coordinate is stored. Position is recomputed from the player's current coordinate
 * on every read, so it follows the player without updates but costs a distance and a bearing
 * calculation each time.
 */
using System;
using UnityEngine;

/// <summary>
/// A world coordinate with its local Unity position relative to the player (the world origin).
/// </summary>
[Serializable]
public class WorldPosition
{
    public WorldCoordinate worldCoord;
    private readonly PlayerData playerData;

    public Vector3 Position
    {
        get { return TransformUtilities.TransformCoord(worldCoord, playerData); }
    }

    public WorldPosition(WorldCoordinate worldCoord, PlayerData playerData)
    {
        this.worldCoord = worldCoord;
        this.playerData = playerData;
    }

    /// <summary>
    /// Converts once, against the player's coordinate at construction; later player moves change
    /// Position, not worldCoord.
    /// </summary>
    public WorldPosition(Vector3 position, PlayerData playerData)
    {
        this.playerData = playerData;
        worldCoord = TransformUtilities.InverseTransformCoord(position, playerData);
    }

    public Vector3 SetPositionToWorldCoord(WorldCoordinate coord)
    {
        worldCoord = coord;
        return Position;
    }

    public WorldCoordinate SetWorldCoordToPosition(Vector3 position)
    {
        worldCoord = TransformUtilities.InverseTransformCoord(position, playerData);
        return worldCoord;
    }
}
