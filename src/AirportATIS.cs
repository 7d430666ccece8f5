using System;

/// <summary>
/// ATIS broadcast as display text and as spoken text.
/// </summary>
[Serializable]
public class AirportATIS
{
    public string text;
    public string speak;
}
