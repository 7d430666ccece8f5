/// <summary>
/// Radio service of a comm; the ordinal order is used when services share one frequency.
/// </summary>
public enum Frequency
{
    None,
    ATIS,
    Clearance,
    Ground,
    Tower,
    Departure,
    Approach,
    ApproachDeparture,
    Center,
    UNICOM,
    Invalid
}
