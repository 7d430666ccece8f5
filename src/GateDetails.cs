/*
 * Describes one parking spot and tracks which aircraft is on it. Occupancy is only the
 * ParkedAircraft reference: SetParkedAircaft overwrites whatever was there, and
 * ClearParkedAircraft frees the spot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A parking position of an airport and the aircraft parked on it.
/// </summary>
[Serializable]
public class GateDetails
{
    public string gateName;
    public int gateNumber;
    public string gateSuffix;
    public GateType gateType;
    public float radius;
    public float heading;
    public float BiasX;
    public float BiasZ;
    public WorldCoordinate WorldCoord;
    public List<string> AllowedAirlineCodes = new List<string>();
    public AirportInstance airportInstance;

    public Aircraft ParkedAircraft { get; private set; }
    public bool IsOccupied => ParkedAircraft != null;
    /// <summary>
    /// Joins the three parts with no separator, e.g. "A", 12 and "" give "A12".
    /// </summary>
    public string GateNameNumberInternal => gateName + gateNumber + gateSuffix;
    /// <summary>
    /// Recomputed on every read from WorldCoord through the player data; airportInstance must be
    /// set first.
    /// </summary>
    public Vector3 Position => TransformUtilities.TransformCoord(WorldCoord, airportInstance.CommonData.PlayerData);

    public void SetParkedAircaft(Aircraft aircraft)
    {
        ParkedAircraft = aircraft;
    }

    public void ClearParkedAircraft()
    {
        ParkedAircraft = null;
    }

    public enum GateType
    {
        None,
        Gate,
        Cargo,
        Ramp,
        Dock,
        MilitaryCargo,
        MilitaryCombat
    }
}
