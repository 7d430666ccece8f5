namespace TrafficAI
{
    /// <summary>
    /// Top states of the traffic state machine.
    /// </summary>
    public enum FlightState
    {
        WaitingForSpawn,
        Parked,
        IFRClearance,
        Pushback,
        Taxi,
        Takeoff,
        Flight
    }
}
