/*
 * Holds the changing record of one aircraft, which the flight, radio and traffic code all share.
 * Every property has a private setter and changes only through its matching Set method, and most
 * of those methods just store the value. A few setters derive values instead: SetGroundSpeedKnots
 * rounds to whole knots, SetCallsign builds the callsign texts from the flight number already
 * stored, and CalculateGroundSpeedDifferential combines the current heading and airspeed with the
 * wind. Gate occupancy is kept as a link in AtGate, and IsParked is read from it. Traffic fields
 * keep their defaults (-1 ids, invalid coordinates, false flags) until the traffic code fills
 * them.
 */
using System;
using UnityEngine;

/// <summary>
/// Live state and identity of one aircraft: position data, callsign, type data and the AI
/// traffic bookkeeping.
/// </summary>
[Serializable]
public class AircraftData
{
    // Wake category, lightest first.
    public enum WakeDesignation
    {
        /// <summary>
        /// The declared order gives these the underlying values 0 to 3, so comparing two
        /// designations ranks them by weight.
        /// </summary>
        Light,
        Medium,
        Large,
        Heavy
    }

    public float Altitude { get; private set; }
    public float HeadingTrue { get; private set; }
    public float HeadingMagnetic { get; private set; }
    public float Pitch { get; private set; }
    public float Roll { get; private set; }
    public bool IsOnGround { get; private set; }
    public float AirSpeedKnots { get; private set; }
    public int GroundSpeedKnots { get; private set; }
    /// <summary>
    /// Written only by CalculateGroundSpeedDifferential, in knots. It is positive when the aircraft
    /// covers ground faster than its indicated airspeed.
    /// </summary>
    public float GroundSpeedDifferentialKnots { get; private set; }
    public string TransponderValue { get; private set; }
    public float SimPlaneAltitude { get; private set; } = -1f;

    public string Callsign { get; private set; }
    public string CallsignText { get; private set; }
    public string CallsignTextFull { get; private set; }
    public string CallsignSpoken { get; private set; }
    public string CallsignIcao { get; private set; }
    public string FlightNumber { get; private set; }
    public string TailNumber { get; private set; }
    public string IcaoType { get; private set; }
    public string AirframeName { get; private set; }
    public Phraseology Region { get; private set; }
    public bool IsCargo { get; private set; }
    public WakeDesignation AirframeWakeType { get; private set; }
    public int MaxFlightLevel { get; private set; }
    public int MinRunwayLengthTakeoff { get; private set; }
    public int MinRunwayLengthLanding { get; private set; }
    public float AircraftLengthMeters { get; private set; }
    public float CGHeightFeet { get; private set; }
    public float StaticPitch { get; private set; }
    public float ParkingRadius { get; private set; }
    public float ParkingOffsetX { get; private set; }
    public float ParkingOffsetZ { get; private set; }
    public float centerCallDirectMiles = 60f;

    public GateDetails AtGate { get; private set; }
    /// <summary>
    /// Worked out on every read, so it turns false as soon as TrySetGateUnoccupied sets AtGate to
    /// null.
    /// </summary>
    public bool IsParked => AtGate != null;

    /// <summary>
    /// invalidCoord marks a position that has not been set, so an unset climb or descent point can
    /// be told apart by comparing with it.
    /// </summary>
    public WorldCoordinate TrafficClimbPosition { get; private set; } = WorldCoordinate.invalidCoord;
    public WorldCoordinate TrafficDescendPosition { get; private set; } = WorldCoordinate.invalidCoord;
    public TrafficAI.AIAircraftManager TrafficManager { get; private set; }
    public TrafficAI.SimInjector TrafficInjector { get; private set; }
    /// <summary>
    /// Stays at -1 until SetSimObjectId records an id.
    /// </summary>
    public int SimObjectId { get; private set; } = -1;
    public bool InSim { get; private set; }
    public bool InjectingSim { get; private set; }
    public string TrafficExternalId { get; private set; }
    public string TrafficTitle { get; private set; }
    public string TrafficLivery { get; private set; }
    public TrafficAI.ModelAuthor TrafficModelAuthor { get; private set; }
    public bool TrafficInitialCall { get; private set; }
    public bool TaxiUsesLandingLight { get; private set; }
    public bool TrafficAtDestination { get; private set; }
    public bool TrafficDepartureIsPlayerAirport { get; private set; }
    public bool TrafficDestinationIsPlayerAirport { get; private set; }
    public bool IsEnrouteTraffic { get; private set; }
    public int zuluDepartTimeSeconds { get; private set; }
    public int zuluArrivalTimeSeconds { get; private set; }
    public bool isGearDown { get; private set; }
    public bool isFlapsSet { get; private set; }
    public bool isSpoilerSet { get; private set; }
    public bool isPrimaryLightOn { get; private set; }
    public bool isArrival5UpdateDone { get; private set; }
    public bool isArrival10UpdateDone { get; private set; }

    public void SetAltitude(float altitude) { Altitude = altitude; }
    public void SetHeadingTrue(float heading) { HeadingTrue = heading; }
    public void SetHeadingMagnetic(float heading) { HeadingMagnetic = heading; }
    public void SetIsOnGround(bool isOnGround) { IsOnGround = isOnGround; }
    public void SetAirSpeedKnots(float knots) { AirSpeedKnots = knots; }
    /// <summary>
    /// Stored as a whole number of knots, so a reading of 149.6 becomes 150.
    /// </summary>
    public void SetGroundSpeedKnots(float knots) { GroundSpeedKnots = Mathf.RoundToInt(knots); }
    public void SetTransponderValue(string value) { TransponderValue = value; }

    public void SetCallsignIcao(string icao) { CallsignIcao = icao; }
    public void SetFlightNumber(string flightNumber) { FlightNumber = flightNumber; }
    public void SetTailNumber(string tailNumber) { TailNumber = tailNumber; }
    public void SetIcaoType(string icaoType) { IcaoType = icaoType; }
    public void SetAirframeName(string name) { AirframeName = name; }
    public void SetIsCargo(bool isCargo) { IsCargo = isCargo; }
    public void SetWakeTurbulenceDesignation(WakeDesignation wake) { AirframeWakeType = wake; }
    public void SetMaxFlightLevel(int maxFlightLevel) { MaxFlightLevel = maxFlightLevel; }
    public void SetMinRunwayLengthTakeoff(int meters) { MinRunwayLengthTakeoff = meters; }
    public void SetMinRunwayLengthLanding(int meters) { MinRunwayLengthLanding = meters; }
    public void SetAircraftLength(float meters) { AircraftLengthMeters = meters; }
    public void SetCGHeight(float feet) { CGHeightFeet = feet; }
    public void SetStaticPitch(float pitch) { StaticPitch = pitch; }
    public void SetParkingOffsetX(float feet) { ParkingOffsetX = feet; }
    public void SetParkingOffsetZ(float feet) { ParkingOffsetZ = feet; }

    public void SetRegion(Phraseology region, CommonData commonData) { Region = region; }

    // Callsign is the spoken airline name or the registration; the flight number follows it.
    public void SetCallsign(string callsign, CommonData commonData)
    {
        Callsign = callsign;
        // Reads FlightNumber as it stands when this runs, so SetFlightNumber must be called first.
        // For example, callsign "Alpha" with flight number "12" gives "Alpha 12", and with no
        // flight number gives "Alpha". Setting FlightNumber later does not refresh these texts.
        CallsignText = string.IsNullOrEmpty(FlightNumber) ? callsign : $"{callsign} {FlightNumber}";
        // The full and spoken texts both start out the same as CallsignText.
        CallsignTextFull = CallsignText;
        CallsignSpoken = CallsignText;
    }

    /// <summary>
    /// The whole-number radius is stored as a float.
    /// </summary>
    public void setParkingRadius(CommonData commonData, int radius) { ParkingRadius = radius; }

    public void SetGateOccupied(GateDetails gate)
    {
        // Sets only this aircraft's side of the link; the gate's own record is left as it is.
        AtGate = gate;
    }

    public void TrySetGateUnoccupied()
    {
        // Does nothing when the aircraft is not parked, so repeated calls are harmless.
        if (AtGate == null) { return; }
        // Clears the gate's side while AtGate still points to it, and only then drops this side.
        AtGate.ClearParkedAircraft();
        AtGate = null;
    }

    // Ground speed minus indicated airspeed: true airspeed grows ~2% per 1000 ft, less the headwind.
    public void CalculateGroundSpeedDifferential(float windDirection, float windVelocity, float altitude)
    {
        // Wind direction counts as where the wind blows from. A wind from dead ahead (direction
        // equal to heading) gives cos 0 = 1, a full headwind. A wind from behind gives -1, a
        // tailwind that raises the result.
        float headwind = windVelocity * Mathf.Cos((windDirection - HeadingTrue) * Mathf.Deg2Rad);
        // Negative altitudes count as 0. Example: 250 kt at 10000 ft gives 250 × 0.02 × 10 = 50 kt
        // of gain, and with a 20 kt wind from dead ahead the differential is 50 - 20 = 30 kt.
        float trueAirspeedGain = AirSpeedKnots * 0.02f * Mathf.Max(altitude, 0f) / 1000f;
        GroundSpeedDifferentialKnots = trueAirspeedGain - headwind;
    }

    public void SetTrafficClimbPosition(WorldCoordinate coord) { TrafficClimbPosition = coord; }
    public void SetTrafficDescendPosition(WorldCoordinate coord) { TrafficDescendPosition = coord; }

    /// <summary>
    /// The manager and the injector are always assigned together.
    /// </summary>
    public void DefineAircraftInjectorManager(TrafficAI.AIAircraftManager manager, TrafficAI.SimInjector injector)
    {
        TrafficManager = manager;
        TrafficInjector = injector;
    }

    public void SetSimObjectId(int id) { SimObjectId = id; }
    public void SetInSim(bool inSim) { InSim = inSim; }
    public void SetTrafficExternalId(string id) { TrafficExternalId = id; }
    public void SetTrafficTitle(string title) { TrafficTitle = title; }
    public void SetTrafficLivery(string livery) { TrafficLivery = livery; }
    public void SetTrafficModelAuthor(TrafficAI.ModelAuthor author) { TrafficModelAuthor = author; }
    public void SetTrafficInitialCall(bool initialCall) { TrafficInitialCall = initialCall; }
    public void SetTaxiUsesLandingLight(bool uses) { TaxiUsesLandingLight = uses; }
    public void SetTrafficAtDestination(bool atDestination) { TrafficAtDestination = atDestination; }
    public void SetTrafficDepartureIsPlayerAirport(bool value) { TrafficDepartureIsPlayerAirport = value; }
    public void SetTrafficDestinationIsPlayerAirport(bool value) { TrafficDestinationIsPlayerAirport = value; }
    public void SetZuluDepartTime(int seconds) { zuluDepartTimeSeconds = seconds; }
    public void SetZuluArrivalTime(int seconds) { zuluArrivalTimeSeconds = seconds; }
    public void SetIsGearDown(bool value) { isGearDown = value; }
    public void SetIsFlapsSet(bool value) { isFlapsSet = value; }
    public void SetIsSpoilerSet(bool value) { isSpoilerSet = value; }
    public void SetIsPrimaryLightOn(bool value) { isPrimaryLightOn = value; }
    public void SetIsArrival5UpdateDone(bool value) { isArrival5UpdateDone = value; }
    public void SetIsArrival10UpdateDone(bool value) { isArrival10UpdateDone = value; }
}
