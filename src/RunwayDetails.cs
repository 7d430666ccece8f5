/*
 * Stores one runway direction's data as serialized fields and turns its latitude/longitude pairs
 * into WorldCoordinates and then, through TransformUtilities with the player's data, into scene
 * positions. The start point comes as a plain or an extended pair. The landing point is always the
 * plain start. The runway direction is derived from the scene positions, so it depends on the same
 * player data as they do.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One runway direction of an airport: identity, dimensions, end coordinates and active state.
/// </summary>
[Serializable]
public class RunwayDetails
{
    public string runwayIdentifier;
    public string reverseRunwayIdentifier;
    public double magneticBearingDegrees;
    public int lengthFeet;
    public int lengthFeetExtended;
    public float thresholdLength;
    public float widthFeet;
    public float slope;
    public bool isPaved;
    public bool hasIls;
    public bool hasAnyProcedure;
    public bool hasParallel;
    public bool isSingleEnd;
    public int fafAltitude;
    public string vfrCircuitDirection;

    public double latitudeStart;
    public double longitudeStart;
    public double latitudeStartExtended;
    public double longitudeStartExtended;
    public double latitudeCenter;
    public double longitudeCenter;
    public double latitudeEnd;
    public double longitudeEnd;
    public double altitudeStart;
    public double altitudeEnd;

    public bool isActiveDeparture;
    public bool isActiveArrival;
    public List<string> isActiveDepartureTypeContraints;
    public List<string> isActiveArrivalTypeContraints;

    /// <summary>
    /// Picks the extended start pair when asked and the plain start pair otherwise; both pairs are
    /// stored independently.
    /// </summary>
    public WorldCoordinate ReturnStartCoord(bool extendedThreshold)
    {
        return extendedThreshold ? new WorldCoordinate(latitudeStartExtended, longitudeStartExtended) : new WorldCoordinate(latitudeStart, longitudeStart);
    }

    /// <summary>
    /// Always the plain start, identical to ReturnStartCoord(false), so an extended threshold never
    /// moves the landing point.
    /// </summary>
    public WorldCoordinate ReturnLandCoord()
    {
        return new WorldCoordinate(latitudeStart, longitudeStart);
    }

    public WorldCoordinate ReturnCenterCoord()
    {
        return new WorldCoordinate(latitudeCenter, longitudeCenter);
    }

    public WorldCoordinate ReturnEndCoord()
    {
        return new WorldCoordinate(latitudeEnd, longitudeEnd);
    }

    /// <summary>
    /// Defaults to the plain start, so callers get the extended point only by passing true.
    /// </summary>
    public Vector3 ReturnStartPos(PlayerData playerData, bool extendedThreshold = false)
    {
        return TransformUtilities.TransformCoord(ReturnStartCoord(extendedThreshold), playerData);
    }

    public Vector3 ReturnLandPos(PlayerData playerData)
    {
        return TransformUtilities.TransformCoord(ReturnLandCoord(), playerData);
    }

    public Vector3 ReturnEndPos(PlayerData playerData)
    {
        return TransformUtilities.TransformCoord(ReturnEndCoord(), playerData);
    }

    /// <summary>
    /// Unit vector from the landing threshold towards the runway end.
    /// </summary>
    public Vector3 ReturnRunwayDir(PlayerData playerData)
    {
        // Built from the scene positions of the landing point and the end. If the two coincide,
        // Unity's normalized gives a zero vector rather than a direction.
        return (ReturnEndPos(playerData) - ReturnLandPos(playerData)).normalized;
    }
}
