/*
 * Static lookup tables used to normalise recognized or written text for display and speech. The
 * arrays map a position to a word, and the dictionaries map misheard or abbreviated forms to a
 * standard form.
 */
using System.Collections.Generic;

/// <summary>
/// Word tables shared by the text and speech conversions.
/// </summary>
public static class WordData
{
    /// <summary>
    /// The index is the letter's offset from 'a', so 'c' - 'a' = 2 gives charlie; there are 26
    /// entries.
    /// </summary>
    public static readonly string[] PhoneticWords =
    {
        "alpha", "bravo", "charlie", "delta", "echo", "foxtrot", "golf", "hotel", "india", "juliett", "kilo", "lima", "mike",
        "november", "oscar", "papa", "quebec", "romeo", "sierra", "tango", "uniform", "victor", "whiskey", "x-ray", "yankee", "zulu"
    };

    /// <summary>
    /// The index equals the digit, so 9 reads as niner.
    /// </summary>
    public static readonly string[] DigitWords = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "niner" };

    // Words speech recognition writes for phonetic letters.
    public static readonly Dictionary<string, string> ErroneousPhonetics = new Dictionary<string, string>
    {
        { "alfa", "alpha" }, { "charley", "charlie" }, { "juliet", "juliett" }, { "whisky", "whiskey" },
        { "xray", "x-ray" }, { "x ray", "x-ray" }, { "yanky", "yankee" }, { "yankie", "yankee" }
    };

    // Radiotelephony forms of digits written by speech recognition.
    public static readonly Dictionary<string, string> ErroneousNumberWords = new Dictionary<string, string>
    {
        { "niner", "9" }, { "nina", "9" }, { "tree", "3" }, { "fife", "5" }, { "fower", "4" }, { "zeero", "0" }
    };

    /// <summary>
    /// Keys are lower-case abbreviations, including the punctuated int'l, and the values are the
    /// full words to show or speak.
    /// </summary>
    public static readonly Dictionary<string, string> AirportNameAbbreviations = new Dictionary<string, string>
    {
        { "intl", "International" }, { "int'l", "International" }, { "rgnl", "Regional" }, { "muni", "Municipal" },
        { "mun", "Municipal" }, { "co", "County" }, { "fld", "Field" }, { "arpt", "Airport" }, { "afb", "Air Force Base" }
    };

    public static readonly Dictionary<string, string> FacilityAbbreviations = new Dictionary<string, string>
    {
        { "twr", "Tower" }, { "gnd", "Ground" }, { "app", "Approach" }, { "dep", "Departure" }, { "ctr", "Center" },
        { "del", "Delivery" }, { "clnc", "Clearance" }, { "ctaf", "Traffic" }, { "apch", "Approach" }
    };
}
