using System;
using System.Collections.Generic;

/// <summary>
/// One radio frequency of an airport or centre and the service it carries.
/// </summary>
[Serializable]
public class CommDetails
{
    public string commValue;
    public string commName;
    public string commNameTitle;
    public Frequency frequency;
    public List<string> runwayIds;
    public bool preferred;
    public bool fromOperations;
    public List<Frequency> sharedFrequencies = new List<Frequency>();

    public CommDetails(string commValue)
    {
        this.commValue = commValue;
    }
}
