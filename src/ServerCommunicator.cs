using System;
using System.Globalization;
using Simulator;
using UnityEngine;

/// <summary>
/// The program's SimConnect link to the simulator.
/// </summary>
public class ServerCommunicator : Singleton<ServerCommunicator>
{
    public bool isInitializedDirectSimmconnect;
    public bool loadRawfileOnly;
    public SimConnectBindingWrapper simConnectBindingWrapper = new SimConnectBindingWrapper();

    [SerializeField] private PlayerData playerData;
    [SerializeField] private StringEvent onTryTuneFrequency;

    private string tunedCom1;
    private string tunedCom2;

    public bool IsSimConnected { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        Update();
    }

    // Connects to the simulator when one runs, then mirrors the user aircraft's state each frame.
    private void Update()
    {
        FlightSimulator sim = FlightSimulator.Running;
        IsSimConnected = sim != null;
        simConnectBindingWrapper.SetSimulator(sim);
        if (sim == null) { return; }

        playerData.simIs2024 = sim.Is2024;
        playerData.simIsActive = sim.InFlight;
        // The player is the local world's origin: what is held in engine space follows it as it moves (a floating origin).
        Vector3 originShift = TransformUtilities.TransformCoord(playerData.PlayerWorldCoord, new WorldCoordinate(sim.Latitude, sim.Longitude));
        if (originShift != Vector3.zero)
            foreach (TrafficAI.TrafficSplineController traffic in FindObjectsOfType<TrafficAI.TrafficSplineController>()) traffic.ShiftOrigin(originShift);
        playerData.playerLatitude = sim.Latitude;
        playerData.playerLongitude = sim.Longitude;
        playerData.altitude = sim.AltitudeFeet;
        playerData.pressureAltitude = sim.AltitudeFeet;
        playerData.trueHeading = sim.TrueHeading;
        playerData.magneticHeading = sim.MagneticHeading;
        playerData.airspeedKnots = sim.AirspeedKnots;
        playerData.groundVelocity = sim.GroundSpeedKnots;
        // Liftoff and touchdown change the calls the tuned controller offers.
        bool groundSwitched = playerData.isOnGround != sim.OnGround;
        playerData.isOnGround = sim.OnGround;
        if (groundSwitched && playerData.playerAircraft != null && playerData.playerAircraft.TunedControllerAI) { playerData.playerAircraft.TunedControllerAI.TryRefreshActionsByRegistration(); }
        playerData.areEnginesRunning = sim.EnginesRunning;
        playerData.transponderValue = sim.Transponder;
        playerData.comm1On = sim.Com1Power;
        playerData.comm1Value = sim.Com1Mhz;
        playerData.comm1Vol = sim.Com1Volume;
        // A new COM1 frequency in the simulator tunes the program's radio.
        if (onTryTuneFrequency != null && sim.Com1Mhz != tunedCom1)
        {
            tunedCom1 = sim.Com1Mhz;
            onTryTuneFrequency.Invoke(tunedCom1);
        }
        playerData.comm2On = sim.Com2Power;
        // A new COM2 frequency in the simulator tunes the player's secondary ATIS.
        if (playerData.playerAircraft != null && sim.Com2Mhz != tunedCom2)
        {
            tunedCom2 = sim.Com2Mhz;
            playerData.playerAircraft.TryTuneSecondaryAtis(tunedCom2);
        }
        playerData.ambientWindDirection = sim.WindDirection;
        playerData.ambientWindVelocity = sim.WindVelocity;

        DateTime zulu = sim.ZuluTime;
        playerData.simZuluSecondsOfDay = (int)zulu.TimeOfDay.TotalSeconds;
        playerData.LocalTimeZoneOffset = sim.LocalOffsetHours;
        playerData.simLocalSecondsOfDay = (int)sim.LocalTime.TimeOfDay.TotalSeconds;
        playerData.simDayOfWeekNum = (int)zulu.DayOfWeek;
        playerData.simDayOfYearNum = zulu.DayOfYear;
        playerData.SetZuluHours(zulu.Hour);
        playerData.SetZuluMins(zulu.Minute);
        playerData.timeOfDay = StringUtilities.MapDaySecondsToTimeOfDay(playerData.simLocalSecondsOfDay);
        playerData.SetTrafficSeconds(playerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds + playerData.simZuluSecondsOfDay);
    }

    public void SetCommFrequency(string comm)
    {
        FlightSimulator.Running?.SetCom1Hz((int)Math.Round(double.Parse(comm, CultureInfo.InvariantCulture) * 1000000.0));
    }
}
