/// <summary>
/// The user aircraft's identity as the simulator reports it.
/// </summary>
public struct AircraftIdentity
{
    public string atcType;
    public string atcModel;
    public string atcId;
    public string title;
}
