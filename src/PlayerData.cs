/*
 * Shared asset that other code reads and writes as plain fields. The clock and autopilot values
 * can change only through their setters. The helper methods use the registered aircraft and do
 * nothing, or return false, until RegisterPlayerAircraft has been called.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's aircraft as mirrored from the simulator, the sim clock, and the editor's debug
/// flight settings. The player's position is the origin of the local world.
/// </summary>
public class PlayerData : ScriptableObject
{
    /// <summary>
    /// Sunday is value 0, so casting an index 0 to 6 gives Sunday to Saturday.
    /// </summary>
    public enum SimDaysWeek
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday
    }

    /// <summary>
    /// Same order as SimDaysWeek, so one index maps to both the long and the short name.
    /// </summary>
    public enum SimDaysWeekShort
    {
        Sun,
        Mon,
        Tue,
        Wed,
        Thu,
        Fri,
        Sat
    }

    [Header("Simulator")]
    public PlayerAircraft playerAircraft;
    public double playerLatitude;
    public double playerLongitude;
    public float trueHeading;
    public float magneticHeading;
    public float altitude;
    public float pressureAltitude;
    public float airspeedKnots;
    public float groundVelocity;
    public bool isOnGround;
    public string transponderValue;
    public bool comm1On;
    public string comm1Value;
    public float comm1Vol;
    public bool comm2On;
    public float ambientWindDirection;
    public float ambientWindVelocity;
    public bool areEnginesRunning;
    public bool simIs2024;
    public bool simIsActive;

    [Header("Sim Time")]
    public int simZuluSecondsOfDay;
    public int simLocalSecondsOfDay;
    public int simDayOfWeekNum;
    public int simDayOfYearNum;
    public int LocalTimeZoneOffset;
    public TimeOfDay timeOfDay;

    [Header("Debug Flight")]
    public bool EnableDebugFlight;
    public bool EnableDebugCircle;
    public bool EnableDebugPushback;
    public bool EnableDebugTaxi;
    public bool EnableLogReplay;
    public bool EnableAutoClimbDescend;
    public bool EnableAutoHeading;
    public bool EnableVNav;
    public bool EnableLNav;
    public bool EnableAssignedAlt;
    /// <summary>
    /// Defaults for the debug flight settings.
    /// </summary>
    public float CircleTurnRate = 3f;
    public float CircleAltitudeFeet = 3000f;
    public float CircleSpeedKnots = 120f;
    public float VerticalSpeedFpm = 1800f;
    public float BankAngleDegrees = 25f;
    public List<WorldPosition> debugPushbackPositions;
    public int debugPushbackIndex;
    public int debugTaxiPathIndex;
    public int LogReplayIndex;

    /// <summary>
    /// Builds a new coordinate from the two doubles on every read.
    /// </summary>
    public WorldCoordinate PlayerWorldCoord => new WorldCoordinate(playerLatitude, playerLongitude);
    /// <summary>
    /// These values can only be written through the Set methods below.
    /// </summary>
    public int ZuluHours { get; private set; }
    public int ZuluMinutes { get; private set; }
    public int TrafficSeconds { get; private set; }
    public float ClimbToAltitude { get; private set; }
    public float TurnToHeading { get; private set; }

    public void RegisterPlayerAircraft(PlayerAircraft aircraft)
    {
        playerAircraft = aircraft;
    }

    public void SetZuluHours(int hours)
    {
        ZuluHours = hours;
    }

    public void SetZuluMins(int minutes)
    {
        ZuluMinutes = minutes;
    }

    public void SetTrafficSeconds(int seconds)
    {
        TrafficSeconds = seconds;
    }

    public void SetClimbToAltitude(float altitudeFeet)
    {
        ClimbToAltitude = altitudeFeet;
    }

    public void SetTurnToHeading(int heading)
    {
        // The whole-number heading is stored as a float.
        TurnToHeading = heading;
    }

    /// <summary>
    /// Copies the aircraft's assigned altitude into the climb target. Without a registered aircraft
    /// the target stays as it was.
    /// </summary>
    public void ComplyAlititudeInstruction()
    {
        if (playerAircraft == null) { return; }
        SetClimbToAltitude(playerAircraft.AircraftStateFlags.assignedAltitude);
    }

    public bool IsAirportSameAsPlayer(string icao)
    {
        if (playerAircraft == null) { return false; }
        Airport closest = playerAircraft.ReturnClosestAirport();
        // An exact, case-sensitive ICAO match against the airport nearest the aircraft.
        return closest != null && closest.icaoId == icao;
    }

    // Places the player on the ground at the departure airport of its flight plan.
    public void SetPlayerToFirstAirport()
    {
        if (playerAircraft == null) { return; }
        Airport departure = playerAircraft.CommonData.AirportData.ReturnAirportByIcao(playerAircraft.FlightPlan.planDepartureIcao);
        // An unknown departure ICAO leaves the position unchanged.
        if (departure == null) { return; }

        playerLatitude = departure.latitude;
        playerLongitude = departure.longitude;
        // Altitude and pressure altitude both become field elevation. Heading and speeds are left
        // as they are.
        altitude = departure.elevationFeet;
        pressureAltitude = departure.elevationFeet;
        isOnGround = true;
    }
}
