using System.Text.RegularExpressions;

/// <summary>
/// Finds the altitude a pilot said in a parsed transcription.
/// </summary>
public static class PhoneticMatcher
{
    /// <summary>
    /// Feet as digits ("flight level 350" gives "35000", "5000 feet" gives "5000"); empty when none is found.
    /// </summary>
    public static string FindAltitude(string input)
    {
        Match flightLevel = Regex.Match(input, @"flight level\s*(\d{2,3})\b", RegexOptions.IgnoreCase);
        if (flightLevel.Success) return (int.Parse(flightLevel.Groups[1].Value) * 100).ToString();

        Match feet = Regex.Match(input, @"\b(\d{3,5})\b");
        return feet.Success ? feet.Groups[1].Value : string.Empty;
    }
}
