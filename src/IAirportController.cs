/// <summary>
/// A component of an airport instance that is told which airport it serves.
/// </summary>
public interface IAirportController
{
    void SyncAirport(Airport airport, AirportInstance airportInstance);
}
