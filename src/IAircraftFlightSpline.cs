/// <summary>
/// Gives read-only access to an object's FlightSpline.
/// </summary>
public interface IAircraftFlightSpline
{
    FlightSpline FlightSpline { get; }
}
