using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static WordData;

/// <summary>
/// Converts text between its written form and the form the speech engines and the parser use.
/// </summary>
public static class WordConverter
{
    public static string PointDecimal(Phraseology region)
    {
        return region == Phraseology.ICAO ? " decimal " : " point ";
    }

    /// <summary>
    /// Digits are said one by one ("270" as "two seven zero"); thousands separators are dropped first.
    /// </summary>
    public static string ConvertNumericsToWords(string input, bool speaksTree)
    {
        input = Regex.Replace(input, @"(?<=\d),(?=\d{3})", string.Empty);
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (!char.IsDigit(c))
            {
                sb.Append(c);
                continue;
            }

            if (i > 0 && char.IsLetterOrDigit(input[i - 1])) sb.Append(' ');
            sb.Append(c == '3' && speaksTree ? "tree" : DigitWords[c - '0']);
            if (i < input.Length - 1 && char.IsLetter(input[i + 1])) sb.Append(' ');
        }
        return sb.ToString();
    }

    public static string ConvertOutputStringNumberDecimals(string input, Phraseology region)
    {
        return Regex.Replace(input, @"(?<=\d)\.(?=\d)", PointDecimal(region));
    }

    public static string ConvertErroneousNumberWords(string input)
    {
        foreach (var pair in ErroneousNumberWords)
        {
            input = ReplaceWholeWord(input, pair.Key, pair.Value);
        }
        return input;
    }

    public static string ConvertErroneousPhonetics(string input)
    {
        foreach (var pair in ErroneousPhonetics)
        {
            input = ReplaceWholeWord(input, pair.Key, pair.Value);
        }
        return input;
    }

    public static string ConvertLettersToPhonetic(string input)
    {
        List<string> words = new List<string>();
        foreach (char c in input)
        {
            if (char.IsLetter(c)) words.Add(StringUtilities.ConvertToPhonetic(c));
            else if (!char.IsWhiteSpace(c)) words.Add(c.ToString());
        }
        return string.Join(" ", words);
    }

    public static string ConvertPhoneticToLetters(string input)
    {
        return ConvertPhoneticWords(input, _ => true);
    }

    /// <summary>
    /// Leaves a phonetic word that a taxiway number follows ("alpha 1") as spoken.
    /// </summary>
    public static string ConvertPhoneticToLettersExcludingTaxiways(string input)
    {
        return ConvertPhoneticWords(input, m => !Regex.IsMatch(input.Substring(m.Index + m.Length), @"^\s*\d"));
    }

    /// <summary>
    /// Phonetic words inside any of the callsigns are left as they are.
    /// </summary>
    public static string ConvertPhoneticToLettersExcludingCallSigns(string input, bool lowerCase, List<string> callsigns)
    {
        List<(int start, int end)> protectedSpans = new List<(int, int)>();
        foreach (string callsign in callsigns ?? new List<string>())
        {
            if (string.IsNullOrEmpty(callsign)) continue;
            foreach (Match m in Regex.Matches(input, Regex.Escape(callsign), RegexOptions.IgnoreCase))
            {
                protectedSpans.Add((m.Index, m.Index + m.Length));
            }
        }

        string result = ConvertPhoneticWords(input, m => !protectedSpans.Any(s => m.Index >= s.start && m.Index < s.end));
        return lowerCase ? result.ToLower() : result;
    }

    /// <summary>
    /// A taxiway token spoken phonetically ("alpha," or "bravo2") becomes its letter ("A," or "B2").
    /// </summary>
    public static string ConvertTaxiways(string word)
    {
        Match m = Regex.Match(word, @"^([A-Za-z\-]+)(.*)$");
        if (!m.Success) return word;

        int index = Array.IndexOf(PhoneticWords, m.Groups[1].Value.ToLower());
        return index < 0 ? word : (char)('A' + index) + m.Groups[2].Value;
    }

    public static string ConvertRunwayShorthandToFull(string input)
    {
        return Regex.Replace(input, @"\b(\d{1,2})([LRC])\b", m =>
            m.Groups[1].Value + " " + (m.Groups[2].Value == "L" ? "left" : m.Groups[2].Value == "R" ? "right" : "center"));
    }

    public static string ConvertRunwayFullToShorthand(string input)
    {
        return Regex.Replace(input, @"\b(\d{1,2}) (left|right|center|centre)\b", m =>
            m.Groups[1].Value + char.ToUpper(m.Groups[2].Value[0]), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Short all-capital abbreviations ("ILS", "VOR") are spelled out letter by letter.
    /// </summary>
    public static string ConvertAbbreviationsToPhonetic(string input)
    {
        return Regex.Replace(input, @"\b[A-Z]{2,3}\b", m => string.Join(" ", m.Value.ToCharArray()));
    }

    public static string RemovePunctuationAnomalies(string input, bool isLocal)
    {
        string result = Regex.Replace(input, "[\\*#_\"\\[\\]\\(\\)\\{\\}<>|~`]", " ");
        if (isLocal) result = result.Replace("/", " ").Replace(";", ",").Replace(":", ",");
        return Regex.Replace(result, " {2,}", " ").Trim();
    }

    public static string RemoveNameAnomalies(string input)
    {
        return Regex.Replace(input.Replace("&", " and ").Replace("/", " "), " {2,}", " ");
    }

    /// <summary>
    /// Aircraft type designators ("B738") become the type's name from the aircraft types table.
    /// </summary>
    public static string ConvertAirframeNamesToSpoken(string input, CommonData commonData)
    {
        return Regex.Replace(input, @"\b[A-Z][A-Z0-9]{2,3}\b", m =>
        {
            if (!m.Value.Any(char.IsDigit)) return m.Value;
            string name = commonData.AircraftTypes.ReturnNameByIcao(m.Value);
            return string.IsNullOrEmpty(name) ? m.Value : name;
        });
    }

    /// <summary>
    /// Model numbers are said the way pilots say them: "737" as "seven thirty-seven", "A320" as "A three twenty".
    /// </summary>
    public static string ConvertAirframeTypeToSpoken(string input)
    {
        string result = Regex.Replace(input, @"\b7([1-8]7)\b", m => "seven " + StringUtilities.NumberToWords(int.Parse(m.Groups[1].Value)));
        return Regex.Replace(result, @"\bA3(\d{2})\b", m => "A three " + StringUtilities.NumberToWords(int.Parse(m.Groups[1].Value)));
    }

    public static string ConvertCallsignTextToSpoken(string input, CommonData commonData)
    {
        List<Aircraft> aircraft = new List<Aircraft>(commonData.ActiveAircraftRuntimeSet.Items);
        if (commonData.PlayerData.playerAircraft != null) aircraft.Add(commonData.PlayerData.playerAircraft);

        foreach (Aircraft ac in aircraft)
        {
            string text = ac.AircraftData.CallsignText;
            string spoken = ac.AircraftData.CallsignSpoken;
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(spoken)) continue;
            input = ReplaceWholeWord(input, text, spoken);
        }
        return input;
    }

    public static string ConvertFullStringNouns(string input, CommonData commonData)
    {
        return commonData.CustomUserDataAsset.ConvertFullStringNouns(input);
    }

    /// <summary>
    /// Four-letter codes of loaded airports are said as the airport's name.
    /// </summary>
    public static string ConvertAirportIcaoToSpoken(string input, CommonData commonData)
    {
        return Regex.Replace(input, @"\b[A-Z]{4}\b", m =>
            commonData.AirportData.AirportsByIcao.TryGetValue(m.Value, out Airport airport) ? ParseAirportName(airport.name) : m.Value);
    }

    /// <summary>
    /// A procedure from the pronunciation table, else its fix name followed by the spoken number and letter ("DEEZZ5" as "deezz five").
    /// </summary>
    public static string ConvertProcedureName(string nameRaw, CommonData commonData, WorldCoordinate waypointCoord)
    {
        CustomUserDataAsset table = commonData.CustomUserDataAsset;
        string spoken = table.ConvertProcedurePronunciation(nameRaw, commonData);
        if (spoken != nameRaw.ToLower().Trim()) return spoken;

        Match m = Regex.Match(nameRaw.Trim(), @"^([A-Za-z]+)(\d)([A-Za-z]?)$");
        if (!m.Success) return nameRaw;

        string result = table.ConvertWaypointPronunciation(m.Groups[1].Value, waypointCoord, false) + " " + StringUtilities.NumberToWords(m.Groups[2].Value[0] - '0');
        if (m.Groups[3].Value.Length > 0) result += " " + StringUtilities.ConvertToPhonetic(m.Groups[3].Value[0]);
        return result;
    }

    /// <summary>
    /// The controller's name on frequency, e.g. "Kennedy Tower"; a center keeps its own name.
    /// </summary>
    public static string ConvertFrequencyName(string commName, Airport airport, CommDetails commDetail, Phraseology region, bool isTitle)
    {
        string name = ExpandWords(commName ?? string.Empty, FacilityAbbreviations);
        if (airport == null || commDetail.frequency == Frequency.Center) return name;

        string airportName = ParseAirportName(airport.name);
        return name.StartsWith(airportName, StringComparison.OrdinalIgnoreCase) ? name : (airportName + " " + name).Trim();
    }

    public static string FormatAirportName(string name)
    {
        return ExpandWords(name ?? string.Empty, AirportNameAbbreviations);
    }

    /// <summary>
    /// The airport's name as said before "Airport information", without "Airport" or "International".
    /// </summary>
    public static string ParseAirportName(string name)
    {
        string result = Regex.Replace(FormatAirportName(name), @"\b(International|Airport)\b", string.Empty, RegexOptions.IgnoreCase);
        return Regex.Replace(result, " {2,}", " ").Trim();
    }

    /// <summary>
    /// Whole-word replace that also accepts keys wrapped in spaces.
    /// </summary>
    public static string ReplaceWholeWord(string input, string wordToFind, string replacement)
    {
        string start = char.IsLetterOrDigit(wordToFind[0]) ? @"(?<!\w)" : string.Empty;
        string end = char.IsLetterOrDigit(wordToFind[^1]) ? @"(?!\w)" : string.Empty;
        return Regex.Replace(input, start + Regex.Escape(wordToFind) + end, replacement.Replace("$", "$$"), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Gives the replacement the case pattern of the matched text: all upper, capitalised or lower.
    /// </summary>
    public static string MatchCase(string source, string replacement)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(replacement)) return replacement;
        if (source.Any(char.IsLetter) && source.Where(char.IsLetter).All(char.IsUpper) && source.Count(char.IsLetter) > 1) return replacement.ToUpper();
        if (char.IsUpper(source[0])) return char.ToUpper(replacement[0]) + replacement.Substring(1);
        return replacement.ToLower();
    }

    private static string ConvertPhoneticWords(string input, Func<Match, bool> convert)
    {
        string pattern = @"\b(" + string.Join("|", PhoneticWords.Select(Regex.Escape)) + @")\b";
        return Regex.Replace(input, pattern, m =>
            convert(m) ? ((char)('A' + Array.IndexOf(PhoneticWords, m.Value.ToLower()))).ToString() : m.Value, RegexOptions.IgnoreCase);
    }

    // Title-cases each word and expands the listed abbreviations.
    private static string ExpandWords(string input, Dictionary<string, string> abbreviations)
    {
        IEnumerable<string> words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w =>
            abbreviations.TryGetValue(w.ToLower(), out string full) ? full : char.ToUpper(w[0]) + w.Substring(1).ToLower());
        return string.Join(" ", words);
    }
}
