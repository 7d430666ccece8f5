/// <summary>
/// An en-route centre sector's frequency and identity; the default value is empty.
/// </summary>
public struct FrequencyCenter
{
    public double Frequency;
    public string RemoteName;
    public string CallSign;
    public string CpdlcLogonCode;
    public WorldCoordinate Coords;

    public bool IsEmpty => string.IsNullOrEmpty(CallSign);
}
