/*
 * Converts between free text and radio phraseology: it cleans speech transcriptions into digits,
 * spells numbers, altitudes, frequencies, runways, taxi routes, gates and callsigns for display
 * and speech, and builds ATIS broadcasts from METAR strings. Many methods return a TextSpeakPhrase
 * whose text half is shown and whose speak half is spoken, and many take a Phraseology value that
 * switches between FAA and ICAO wording. Small helpers such as ReturnNumbersInString,
 * ReturnWordsInStringAsList and NumberToWords feed the larger builders, and the read-only
 * NumberWords table is shared by the word-to-number methods. The speech cleanup and the reply and
 * METAR parsers apply their steps in a fixed order, and a few wordings depend on
 * UnityEngine.Random, so the same input can yield different speech.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using static PlayerData;

public static partial class StringUtilities
{
    /// <summary>
    /// Lower-case spoken number words and their values, looked up with the default case-sensitive
    /// comparer, so callers lower-case words first. Both 'niner' and 'nine' map to 9. Entries of
    /// 100 or more ('hundred', 'thousand') act as multipliers: WordsToNumbers treats their presence
    /// as the cue to parse a run of words as one number, and ParseNumberWords scales the running
    /// group by them.
    /// </summary>
    private static readonly Dictionary<string, int> NumberWords = new Dictionary<string, int>
    {
        { "zero", 0 }, { "one", 1 }, { "two", 2 }, { "three", 3 }, { "four", 4 },
        { "five", 5 }, { "six", 6 }, { "seven", 7 }, { "eight", 8 }, { "niner", 9 }, { "nine", 9 },
        { "ten", 10 }, { "eleven", 11 }, { "twelve", 12 }, { "thirteen", 13 }, { "fourteen", 14 },
        { "fifteen", 15 }, { "sixteen", 16 }, { "seventeen", 17 }, { "eighteen", 18 }, { "nineteen", 19 },
        { "twenty", 20 }, { "thirty", 30 }, { "forty", 40 }, { "fifty", 50 }, { "sixty", 60 },
        { "seventy", 70 }, { "eighty", 80 }, { "ninety", 90 }, { "hundred", 100 }, { "thousand", 1000 }
    };

    /// <summary>
    /// Pairs a BKN or OVC cloud word from a METAR with its height so ParseMetarToAtis can sort the
    /// layers and choose the lowest one as the ceiling before its main pass.
    /// </summary>
    private struct CeilingByAlt
    {
        /// <summary>
        /// Layer height in feet: the word's digits times 100, so 'BKN025' gives 2500.
        /// </summary>
        public int altitude;
        /// <summary>
        /// The whole METAR word; the main pass compares each cloud word to it by string equality to
        /// decide which layer gets the 'Ceiling' wording.
        /// </summary>
        public string chunkKey;
    }

    /// <summary>
    /// Cleans a speech transcription by passing it through a fixed chain of steps, each taking the
    /// previous step's output. The order matters: number words must already be digits before the
    /// later steps that join and tidy digit groups, and the decimal steps at the end rely on
    /// earlier ones having joined split numbers.
    /// </summary>
    public static string ParseSpeechTranscription(string rawTranscription, SpeechConversionTable transcriptionErrorConverter)
    {
        string parsedTranscription = rawTranscription;

        // Punctuation is removed first so words such as 'five,' match the number table next. This
        // step also joins digit groups separated only by spaces, e.g. '1 2 3' becomes '123', and
        // deletes every '.', so a transcribed '118.5' becomes '1185' here.
        parsedTranscription = RemovePunctuation(parsedTranscription);

        // Number words become digits, e.g. 'two thousand five hundred' becomes '2500', and the
        // whole string is lower-cased with a single space after each word.
        parsedTranscription = WordsToNumbers(parsedTranscription);

        // The caller's conversion table receives lower-case text in which table number words are
        // already digits.
        parsedTranscription = transcriptionErrorConverter.ConvertSpeech(parsedTranscription);

        parsedTranscription = WordConverter.ConvertErroneousNumberWords(parsedTranscription);
        parsedTranscription = WordConverter.ConvertErroneousPhonetics(parsedTranscription);

        // Remaining digit words from zero to nine, including ones left or produced by the
        // conversions above, are turned into digits by a regex pass.
        parsedTranscription = RemoveWordNumbersNextToActualNumber(parsedTranscription);

        // Joins number groups split by spaces, including around a decimal point, e.g. '118 . 5'
        // becomes '118.5'.
        parsedTranscription = RemoveSpacesBetweenNumbersWithDecimal(parsedTranscription);

        // Runs after the decimal joining above, because its pattern needs the digits after the
        // point to sit directly behind the '.'.
        parsedTranscription = RemoveLettersInMiddleOfDecimalNumber(parsedTranscription);

        return parsedTranscription;
    }

    /// <summary>
    /// Adds thousands separators to whole numbers in free text, leaving numbers that belong to an
    /// excluded phrase untouched. Each matched number is checked separately, and excludeList may be
    /// null, in which case nothing is excluded.
    /// </summary>
    public static string FormatNumbersWithCommas(string input, List<string> excludeList = null)
    {
        if (excludeList == null)
        {
            excludeList = new List<string>();
        }

        // Matches a whole run of digits not directly preceded by '.', so in '118.275' only '118'
        // is reformatted and the fraction digits are skipped.
        string pattern = @"(?<!\.)\b\d+\b";

        string processedString = Regex.Replace(input, pattern, match =>
        {
            string matchedNumber = match.Value;

            // A number is kept as written when some exclude phrase both appears in the full input,
            // ignoring case, and contains the number's digits as a substring. With exclude phrase
            // 'squawk 7000' present, '7000' is kept, and so is any other number that is a
            // substring of the phrase, such as '700'.
            bool shouldExclude = excludeList.Any(excludePhrase =>
                input.Contains(excludePhrase, StringComparison.OrdinalIgnoreCase) && excludePhrase.Contains(matchedNumber));

            if (shouldExclude)
            {
                return matchedNumber;
            }

            // int.Parse throws OverflowException for a digit run larger than int.MaxValue. N0 uses
            // the current culture's group separator, e.g. 12500 becomes '12,500' under an English
            // culture.
            return int.Parse(matchedNumber).ToString("N0");
        });

        return processedString;
    }

    #region time conversion

    /// <summary>
    /// Formats a count of seconds since the start of the simulated week as a day name plus hh:mm.
    /// The quotient by TimeConstants.OneDayInSeconds picks the day and the remainder gives the
    /// time, so with an 86400-second day, 90000 gives day 1 at 01:00, printed with a 'Z' in the
    /// short form or ' Zulu' in the long form.
    /// </summary>
    public static string ZuluSecondsToTimeString(int zuluSeconds, bool longFormat = false)
    {
        if(zuluSeconds < 0)
        {
            // A negative value is counted back from the end of the week by adding one week, e.g.
            // -3600 becomes one week minus an hour. Only one week is added, so values below minus
            // one week stay negative.
            zuluSeconds = TimeConstants.OneWeekInSeconds + zuluSeconds;
        }
        var dayOfWeek = Math.DivRem(zuluSeconds, TimeConstants.OneDayInSeconds, out var secondsInDay);
        
        if(dayOfWeek == 8) { dayOfWeek = 0; }

        if (longFormat)
        {
            // TimeSpan custom formats require ':' to be escaped to print it as a literal. Casting
            // to SimDaysWeek prints that enum's member name, or the bare number if no member has
            // that value.
            string longFormatCast = "{0} {1:hh\\:mm} Zulu";
            return string.Format(longFormatCast, (SimDaysWeek)dayOfWeek, TimeSpan.FromSeconds(secondsInDay));
        }
        else
        {
            string shortFormatCast = "{0} {1:hh\\:mm}Z";
            return string.Format(shortFormatCast, (SimDaysWeekShort)dayOfWeek, TimeSpan.FromSeconds(secondsInDay));
        }
    }

    /// <summary>
    /// Resolves a week-relative time to a concrete date near utcNow and formats it as
    /// 'yyyyMMdd_HHmm'. The chosen date is within three days before or after utcNow's date.
    /// </summary>
    public static string ZuluSecondsToRfc3339String(int zuluSeconds, DateTime utcNow)
    {
        // The double modulo maps any value, negatives included, into one week, e.g. -1 becomes one
        // week minus one second, before splitting into day index and time of day.
        zuluSeconds = (zuluSeconds % TimeConstants.OneWeekInSeconds + TimeConstants.OneWeekInSeconds) % TimeConstants.OneWeekInSeconds;
        int dayOfWeek = zuluSeconds / TimeConstants.OneDayInSeconds;
        int timeOfDaySeconds = zuluSeconds % TimeConstants.OneDayInSeconds;

        // The day index is compared with .NET DayOfWeek, in which Sunday is 0, so day 0 of the
        // week is treated as Sunday.
        int currentDayOfWeek = (int)utcNow.DayOfWeek;

        int diff = dayOfWeek - currentDayOfWeek;

        // Keeps the offset within -3 to +3 days so the nearest occurrence of that weekday is used.
        // Example: target Saturday (6) when utcNow is Monday (1) gives 5, reduced to -2, i.e. the
        // Saturday two days earlier.
        if (diff > 3) diff -= 7;
        if (diff < -3) diff += 7;
        
        // Starts from utcNow's midnight, moves by the day offset and adds the time of day; the
        // result can lie before utcNow.
        DateTime result = utcNow.Date.AddDays(diff).AddSeconds(timeOfDaySeconds);

        return result.ToString("yyyyMMdd_HHmm");
    }

    /// <summary>
    /// Parses a two-digit 'hh:mm' string into seconds since midnight using the invariant culture,
    /// e.g. '14:30' gives 52200. A string without the colon, such as '1430', throws
    /// FormatException.
    /// </summary>
    public static int TimeStringtoDaySeconds(string timeString)
    {
        return (int)TimeSpan.ParseExact(timeString, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture).TotalSeconds;
    }

    /// <summary>
    /// Parses a Unix timestamp given as text and returns the UTC day of week (Sunday = 0) and the
    /// seconds elapsed since the preceding Sunday midnight, e.g. a Monday at 01:00 UTC gives (1,
    /// 90000). long.Parse throws on non-numeric text.
    /// </summary>
    public static (int,int) UnixToWeekdayAndSeconds(string unixTime)
    {
        var dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(long.Parse(unixTime)).UtcDateTime;

        int dayOfWeek = (int)dateTimeOffset.DayOfWeek;
        DateTime startOfDay = dateTimeOffset.AddDays(-dayOfWeek).Date; // Subtract days to get to the start of the week, then set time to 00:00
        // Elapsed time covers whole days since Sunday plus the time of day, so it stays below one
        // week.
        TimeSpan timeElapsed = dateTimeOffset - startOfDay;

        int secondsElapsed = (int)timeElapsed.TotalSeconds;

        return (dayOfWeek, secondsElapsed);

    }

    #endregion

    #region text parsing conversion

    /// <summary>
    /// Replaces number words with digits and copies other words, lower-casing every word and ending
    /// each with one space. Consecutive number words are buffered in numberSpan and written out
    /// when a non-number word or the end is reached. A buffered run that includes 'hundred' or
    /// 'thousand' is evaluated as one value, e.g. 'three hundred and five' gives '305 '; a run
    /// without them is written word by word, so 'one two five' gives '1 2 5 '.
    /// </summary>
    public static string WordsToNumbers(string input)
    {
        var orderedWords = ReturnWordsInStringAsList(input);
        StringBuilder sb = new StringBuilder();
        List<string> numberSpan = new List<string>();
        bool hasMultiplier = false;

        // Writes out and clears the buffered run. It shares numberSpan, hasMultiplier and sb with
        // the loop below, and must run before any non-number word is appended so the words keep
        // their order.
        void FlushSpan()
        {
            if (numberSpan.Count == 0) return;

            // Only runs containing a multiplier are parsed as a single number; a negative result
            // from ParseNumberWords drops through to the word-by-word output below.
            if (hasMultiplier)
            {
                var numeric = ParseNumberWords(string.Join(" ", numberSpan));
                if (numeric >= 0)
                {
                    sb.Append(numeric);
                    sb.Append(" ");
                    numberSpan.Clear();
                    hasMultiplier = false;
                    return;
                }
            }

            // Without a multiplier each word becomes its own value, so 'twenty one' gives '20 1 '
            // rather than 21.
            foreach (var w in numberSpan)
            {
                sb.Append(NumberWords[w]);
                sb.Append(" ");
            }
            numberSpan.Clear();
            hasMultiplier = false;
        }

        foreach (var originalWord in orderedWords)
        {
            string word = originalWord.ToLower();

            // 'and' is dropped only while the current run already contains a multiplier; otherwise
            // it ends the run and is kept as an ordinary word.
            bool connectorBetweenNumberWords = word == "and" && hasMultiplier;

            if (!connectorBetweenNumberWords)
            {
                if (NumberWords.ContainsKey(word))
                {
                    numberSpan.Add(word);
                    if (NumberWords[word] >= 100) hasMultiplier = true;
                }
                else
                {
                    FlushSpan();
                    sb.Append(word);
                    sb.Append(" ");
                }
            }
        }

        // Writes a run that reaches the end of the input; the returned string keeps its final
        // space.
        FlushSpan();
        return sb.ToString();
    }

    /// <summary>
    /// Evaluates a phrase of number words with a running total and a current group: 'hundred'
    /// multiplies the group, 'thousand' moves group × 1000 into the total and resets the group, and
    /// other words either add to a group of 20 or more or start a new group. Example 'two thousand
    /// forty five': group 2, total 2000, group 40, group 45, result 2045. Words must be lower-case
    /// table keys.
    /// </summary>
    private static int ParseNumberWords(string phrase)
    {
        // Splits on spaces and hyphens with empty pieces removed, so 'forty-five' is read as two
        // words.
        var parts = phrase.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
        int total = 0;
        int current = 0;

        foreach (var part in parts)
        {
            if (NumberWords.TryGetValue(part, out int value))
            {
                if (value == 100)
                {
                    current *= value;
                }
                else if (value == 1000)
                {
                    total += current * value;
                    current = 0;
                }
                else
                {
                    // A group of 20 or more absorbs the next value, e.g. 'forty' then 'five' gives
                    // 45 and 'three hundred' then 'twelve' gives 312. A smaller group is added to
                    // the total and replaced, so 'one two' gives 1 + 2 = 3.
                    if (current >= 20)
                    {
                        current += value;
                    }
                    else
                    {
                        total += current;
                        current = value;
                    }
                }
            }
            else
            {
                // Any word outside the table makes the whole phrase unreadable and returns -1.
                return -1;
            }
        }

        total += current;
        return total;
    }

    /// <summary>
    /// Estimates speaking time at 0.05 seconds per character, e.g. a 60-character string gives 3
    /// seconds. The debug flag for skipping off-frequency delays makes it return 0.
    /// </summary>
    public static float CalculateSpokenDelayForStringSeconds(string input, CommonData commonData)
    {
        if(commonData.DebugData.SkipOffFrequencyMessageDelays)
        {
            return 0;
        }
        else
        {
            return input.Length * 0.05f;
        }

    }

    #endregion

    #region output conversion

    // Used to convert phrase like cleared ILS RUNWAY 11O'CLOCK
    public static string NumberInputToWordsForOClock(string input)
    {
        // Matches a digit run followed by optional whitespace and 'oclock' or 'o'clock'; the
        // lookahead keeps those words in the output and only the digits are replaced, e.g. '11
        // o'clock' becomes 'eleven o'clock'.
        string pattern = @"\b\d+(?=\s*o'?clock\b)";

        string output = Regex.Replace(input, pattern, match =>
        {
            string matchedNumber = match.Value;
            string processedNumber = "";

            if (matchedNumber.Length > 0)
            {
                int numberInInt = int.Parse(matchedNumber);
                processedNumber += NumberToWords(numberInInt);
            }

            return processedNumber;
        });

        return output;
    }

    public static string NumberInputToWordsForFeet(string input)
    {
        string output = Regex.Replace(input, @"(?<=\d),(?=\d)", "");

        string pattern = @"\d+(\.\d+)?(?=\s*(feet|ft)\b)";

        output = Regex.Replace(output, pattern, match =>
        {
            var parts = match.Value.Split('.');
            string wholeNumberPart = parts[0];
            string decimalPart = parts.Length > 1 ? parts[1] : null;

            string processedNumber = "";

            if (wholeNumberPart.Length >= 3)
            {
                int numberInInt = int.Parse(wholeNumberPart);
                processedNumber += NumberToWords(numberInInt);
            }
            else
            {
                processedNumber += wholeNumberPart;
            }

            if (decimalPart != null)
            {
                processedNumber += " ." + decimalPart;
            }

            return processedNumber;
        });

        return output;
    }

    public static string NumberInputToWords(string input)
    {
        string pattern = @"\d+(\.\d+)?";

        string output = Regex.Replace(input, pattern, match =>
        {
            var parts = match.Value.Split('.');
            string wholeNumberPart = parts[0];
            string decimalPart = parts.Length > 1 ? parts[1] : null;

            string processedNumber = "";

            if (wholeNumberPart.Length >= 3)
            {
                int numberInInt = int.Parse(wholeNumberPart);
                processedNumber += NumberToWords(numberInInt);
            }
            else
            {
                processedNumber += wholeNumberPart;
            }

            if (decimalPart != null)
            {
                processedNumber += " ." + decimalPart;
            }

            return processedNumber;
        });

        return output;
    }

    public static TextSpeakPhrase GetFormattedAltRestriction(TextSpeakPhrase tsFix, Waypoint.AltitudeRestriction altitudeRestrictionType,
                                int altRestrictionLower, int altRestrictionUpper, int transAlt, Phraseology region, bool useMeters = false)
    {
        var lowerConstraint = ReturnAltitudeDynamic(altRestrictionLower, transAlt, region, out bool belowFLLower, false, useMeters);
        var upperConstraint = ReturnAltitudeDynamic(altRestrictionUpper, transAlt, region, out bool belowFLUpper, false, useMeters);

        tsFix.text = $", cross {tsFix.text}";
        tsFix.speak = $", cross {tsFix.speak}";

        switch (altitudeRestrictionType)
        {
            case Waypoint.AltitudeRestriction.AboveUpper:
                upperConstraint.text = $"{tsFix.text} above {upperConstraint.text}";
                upperConstraint.speak = $"{tsFix.speak} above {upperConstraint.speak}";
                return upperConstraint;
            case Waypoint.AltitudeRestriction.AtLower:
                lowerConstraint.text = $"{tsFix.text} at {lowerConstraint.text}";
                lowerConstraint.speak = $"{tsFix.speak} at {lowerConstraint.speak}";
                return lowerConstraint;
            case Waypoint.AltitudeRestriction.BelowLower:
                lowerConstraint.text = $"{tsFix.text} below {lowerConstraint.text}";
                lowerConstraint.speak = $"{tsFix.speak} below {lowerConstraint.speak}";
                return lowerConstraint;
            case Waypoint.AltitudeRestriction.WithinUpperLower:
                lowerConstraint.text = $"{tsFix.text} between {lowerConstraint.text}";
                lowerConstraint.speak = $"{tsFix.speak} between {lowerConstraint.speak}";
                lowerConstraint.text = $"{lowerConstraint.text} and {upperConstraint.text}";
                lowerConstraint.speak = $"{lowerConstraint.speak} and {upperConstraint.speak}";
                return lowerConstraint;
            default:
                return new TextSpeakPhrase();
        }
    }

    public static string NumberToWords(int number)
    {
        if (number == 0)
            return "zero";

        if (number < 0)
            return "minus " + NumberToWords(Math.Abs(number));

        string words = "";

        if ((number / 1000000) > 0)
        {
            words += NumberToWords(number / 1000000) + " million ";
            number %= 1000000;
        }
        if ((number / 1000) > 0)
        {
            words += NumberToWords(number / 1000) + " thousand ";
            number %= 1000;
        }
        if ((number / 100) > 0)
        {
            words += NumberToWords(number / 100) + " hundred ";
            number %= 100;
        }
        if (number > 0)
        {
            if (words != "")
                words += "and ";

            var unitsMap = new[] { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
                                   "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
            var tensMap = new[] { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

            if (number < 20)
                words += unitsMap[number];
            else
            {
                words += tensMap[number / 10];
                if ((number % 10) > 0)
                    words += "-" + unitsMap[number % 10];
            }
        }
        return words.Trim();
    }

    #endregion

    #region text format manipulation

    public static string RemovePunctuation(string input)
    {
        string trimmedInput = input.Trim();
        trimmedInput = RemoveSpacesBetweenNumbers(trimmedInput);

        string cleanedInput = trimmedInput.Replace(".", string.Empty)
                                  .Replace(",", string.Empty)
                                  .Replace("-", string.Empty)
                                  .Replace("'", string.Empty)
                                  .Replace("/", string.Empty)
                                  .Replace("!", string.Empty)
                                  .Replace("?", string.Empty)
                                  .Replace("$", string.Empty)
                                  .Replace(":", string.Empty)
                                  .Replace("\\", string.Empty);

        return cleanedInput;
    }

    public static string RemovePunctuationPreserveDecimals(string input)
    {
        string trimmedInput = input.Trim();
        trimmedInput = RemoveSpacesBetweenNumbers(trimmedInput);

        StringBuilder cleanedInput = new StringBuilder(trimmedInput.Length);

        for (int i = 0; i < trimmedInput.Length; i++)
        {
            char currentChar = trimmedInput[i];

            if (currentChar == '.' && i > 0 && i < trimmedInput.Length - 1
                && char.IsDigit(trimmedInput[i - 1]) && char.IsDigit(trimmedInput[i + 1]))
            {
                cleanedInput.Append(currentChar);
            }
            else if (currentChar != '.' && currentChar != ',' && currentChar != '-'
                     && currentChar != '\'' && currentChar != '/' && currentChar != '!'
                     && currentChar != '?' && currentChar != '$' && currentChar != ':' && currentChar != '\\')
            {
                cleanedInput.Append(currentChar);
            }
        }

        return cleanedInput.ToString();
    }

    public static string RemoveSpaces(string input)
    {
        return RemoveSpacesBetweenNumbers(input.Trim()).Replace(" ", string.Empty);
    }

    public static string RemovePunctuationAndSpaces(string input)
    {
        input = input.ToLower();
        input = RemovePunctuation(input);
        input = RemoveSpaces(input);
        return input;
    }

    public static string ReturnParseReadyString(string input)
    {
        input = input.ToLower();
        input = input.Replace(",", "");
        input = input.Replace(" point ", ".");
        input = input.Replace("-", string.Empty);
        input = RemoveDecimalsNotWithinDigits(input);

        return input;
    }

    public static bool ReturnIsOnlyDigits(string input)
    {
        foreach (char c in input)
        {
            if (c < '0' || c > '9')
            {
                return false;
            }
        }

        return true;
    }

    public static string ParseSpokenRunway(string input, bool addSpaces = false)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        string numbersInString = ReturnNumbersInString(input);

        if (string.IsNullOrEmpty(numbersInString))
        {
            return input;
        }

        string returnString = numbersInString;
        if (addSpaces)
        {
            returnString = AddSpacesBetweenCharacters(returnString);
        }

        StringBuilder sb = new StringBuilder(input);
        sb.Replace(numbersInString, returnString + " ");

        if (input.EndsWith("L")) { sb.Replace("L", "Left"); }
        if (input.EndsWith("R")) { sb.Replace("R", "Right"); }
        if (input.EndsWith("C")) { sb.Replace("C", "Center"); }

        return sb.ToString().TrimEnd();
    }

    public static TextSpeakPhrase ParseProcedureName(string nameRaw, CommonData commonData, WorldCoordinate waypointCoord = default)
    {
        if (nameRaw.Length < 2)
        {
            EventLogger.Log("ParseProcedureName: Trying to parse procedure name " + nameRaw + " but it is too short!", true);
            return new TextSpeakPhrase(nameRaw, nameRaw);
        }

        string s = WordConverter.ConvertProcedureName(nameRaw, commonData, waypointCoord);

        return new TextSpeakPhrase(nameRaw, s);
    }

    public static Dictionary<Approach, List<string>> ParseAndReturnApproachNameVariants(List<Approach> approaches, CommonData commonData, Phraseology region = Phraseology.FAA)
    {
        var approachLookUp = new Dictionary<Approach, List<string>>();

        foreach(var approach in approaches)
        {
            approachLookUp.Add(approach, new List<string>());

            var nameFormats = ParseApproachProcedureNameFacilities(approach.approachType, approach.approachSuffix,
                                                approach.runwayIdentifier, commonData.PhoneticAlphabet, region);
            approachLookUp[approach].Add(nameFormats.text);
            approachLookUp[approach].Add(nameFormats.speak);

            var speakingOnly = nameFormats.speak.Replace("runway", "");
            speakingOnly = speakingOnly.Replace("  ", " ");
            approachLookUp[approach].Add(speakingOnly);

            var textOnly = nameFormats.text.Replace("-", "");
            approachLookUp[approach].Add(textOnly);

            textOnly = nameFormats.speak.Replace("-", "");
            approachLookUp[approach].Add(textOnly);
        }

        return approachLookUp;
    }

    public static TextSpeakPhrase ParseApproachProcedureNameFacilities(
    string procedureType,
    string procedureSuffix,
    string procedureRunway,
    PhoneticAlphabet phoneticAlphabet,
    Phraseology region = Phraseology.FAA)
    {
        string analogRunway = string.Empty;
        string suffix = string.Empty;
        string suffixPhonetic = string.Empty;
        string runwayModifier = string.Empty;
        string runwayTextOnly = string.Empty;

        if (procedureRunway != "")
        {
            bool sawDigit = false;
            for (int i = 0; i < procedureRunway.Length; i++)
            {
                if (char.IsDigit(procedureRunway[i]))
                {
                    sawDigit = true;
                    continue;
                }

                // once we've skipped some digits, the very next char is our candidate
                if (sawDigit)
                {
                    char c = procedureRunway[i];
                    if (c == 'L')
                    {
                        runwayModifier = "L";
                        runwayTextOnly = " Left ";
                        break;
                    }
                    else if (c == 'R')
                    {
                        runwayModifier = "R";
                        runwayTextOnly = " Right ";
                        break;
                    }
                    else if (c == 'C')
                    {
                        runwayModifier = "C";
                        runwayTextOnly = " Center ";
                        break;
                    }
                    else
                    {
                        // any other letter or punctuation means “no modifier"
                        break;
                    }
                }
            }

            analogRunway = ReturnNumbersInString(procedureRunway);
        }

        if (!string.IsNullOrEmpty(procedureSuffix))
        {
            if (ReturnHasNumbersInString(procedureSuffix))
            {
                analogRunway = ReturnNumbersInString(procedureSuffix);
                suffixPhonetic = " " + analogRunway;
            }
            else
            {
                suffixPhonetic = " " + phoneticAlphabet.Alphabet[procedureSuffix];
            }

            suffix = procedureSuffix;
        }

        // normalize/expand the base procedure name
        string baseType;
        switch (procedureType)
        {
            case "RNAV":
                baseType = "R-NAV";
                break;
            case "LOCALIZER":
                baseType = "Localizer";
                break;
            case "LOCALIZER_BACK_COURSE":
                baseType = "Localizer Backcourse";
                break;
            default:
                baseType = procedureType;
                break;
        }

        // build the runway and suffix pieces:
        bool includeRunway = procedureRunway != "" && procedureRunway != "00";

        string runwayTextPart = includeRunway
            ? " " + analogRunway + runwayModifier
            : string.Empty;

        string runwayTextPartSpeak = includeRunway
            ? " " + analogRunway + runwayTextOnly
            : string.Empty;

        string runwayPhraseonare;
        if (region == Phraseology.ICAO)
        {
            runwayPhraseonare = includeRunway ? " approach runway" : string.Empty;
        }
        else
        {
            runwayPhraseonare = string.Empty;
        }

        // different wording for FAA vs ICAO pronunciation
        string spokenRunwayWord = !includeRunway
            ? string.Empty
            : region == Phraseology.ICAO
                ? " approach runway"
                : " runway";

        // assemble the final strings
        string returnText = string.IsNullOrEmpty(suffix)
            ? baseType + runwayPhraseonare + runwayTextPart
            : $"{baseType}-{suffix}" + runwayPhraseonare + runwayTextPart;

        string returnSpeak =
            baseType
          + suffixPhonetic
          + spokenRunwayWord
          + runwayTextPartSpeak;

        return new TextSpeakPhrase(returnText, returnSpeak);
    }

    public static string RunwayRemoveLeadingZeroForRegion(string input, Phraseology region)
    {
        if (region == Phraseology.ICAO)
        {
            return input;
        }

        if (input.ToCharArray()[0] != '0')
        {
            return input;
        }

        return input.Remove(0, 1);
    }

    public static bool GetStringAllUpper(string input)
    {
        for (int i = 0; i < input.Length; i++)
        {
            if (char.IsLetter(input[i]) && !char.IsUpper(input[i]))
            {
                return false;
            }
        }

        return true; // All letters are uppercase
    }

    public static bool GetStringAllLower(string input)
    {
        for (int i = 0; i < input.Length; i++)
        {
            if (char.IsLetter(input[i]) && char.IsUpper(input[i]))
            {
                return false;
            }
        }
        return true;
    }

    public static string RemoveAllButOneTrailingZero(string input)
    {
        if (input.Contains(".000"))
        {
            return input.Replace(".000", ".0");
        }
        else
        {
            return RemoveAllTrailingZeros(input);
        }
    }

    public static string RemoveAllTrailingZeros(string input)
    {
        return input.TrimEnd('0');
    }

    public static string RemoveCommaAnomalies(string input)
    {
        input = input.Replace(".,", ",");
        input = input.Replace(",,", ",");
        input = input.Replace(", ,", ",");
        input = input.Replace(" ,", ",");
        input = input.Replace(". .", ".");
        input = input.Replace("..", ".");
        if(input.StartsWith(',')) { input = input.Remove(0, 1); }
        if (input.StartsWith(' ')) { input = input.Remove(0, 1); }
        if (input.EndsWith(' '))
        {
            input = input.Remove(input.ToCharArray().Length - 1, 1);
        }
        if(input.EndsWith(','))
        {
            char[] charInput = input.ToCharArray();
            charInput[charInput.Length - 1] = '.';
            input = new string(charInput);
        }
        return input;
    }

    #endregion

    #region text to speech vocabulary

    public static string ToSpokenNumber(char c)
    {
        switch (c)
        {
            case '1':
                return "one";
            case '2':
                return "two";
            case '3':
                return "three";
            case '4':
                return "four";
            case '5':
                return "five";
            case '6':
                return "six";
            case '7':
                return "seven";
            case '8':
                return "eight";
            case '9':
                return "niner";
            case '0':
                return "zero";
            default:
                EventLogger.LogError(string.Format("Illegal character seen, returning 'zero' {0}", c));
                return "zero";
        }
    }

    private static string Hyphenate(string strIn)
    {
        return string.Format("-{0}", strIn);
    }

    private static string RemoveDuplicateDashes(string strIn)
    {
        char DASH = '-';
        bool isDuplicate = false;
        string strOut = "";

        foreach (char c in strIn.ToCharArray())
        {
            if (c == DASH)
            {
                if (isDuplicate) continue;

                else isDuplicate = true;
            }
            else isDuplicate = false;

            strOut = string.Format("{0}{1}", strOut, c);
        }

        return strOut;
    }

    public static string ConvertToVocabulary(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        string t = text.Trim();

        bool seenNumber = false;
        bool inParenthesis = false;
        bool wordStart = true;
        char lastChar = ' ';

        string newWord = "";

        foreach (char c in t.ToCharArray())
        {
            if (inParenthesis)
            {
                if (c == ')') inParenthesis = false;
                continue;
            }

            lastChar = c;

            if (char.IsNumber(c))
            {
                seenNumber = true;

                string n = Hyphenate(ToSpokenNumber(c));
                if (wordStart)
                {
                    n = ToSpokenNumber(c);
                    wordStart = false;
                }

                newWord = string.Format("{0}{1}", newWord, n);
            }
            else if (char.IsWhiteSpace(c))
            {
                if (lastChar != '-')
                {
                    newWord = string.Format("{0}-", newWord);
                    lastChar = '-';
                }
            }
            else
            {
                wordStart = false;
                if (char.IsLetter(c) || c == '-')
                {
                    if (seenNumber)
                    {
                        newWord = string.Format("{0}-{1}", newWord, c);
                    }
                    else newWord = string.Format("{0}{1}", newWord, c);
                }
                else if (c == '(') inParenthesis = true;
            }
        }

        return RemoveDuplicateDashes(newWord);
    }
    public static string ParseFlightNumberToSpoken(string input, Phraseology region)
    {
        if (region == Phraseology.FAA)
        {
            string suffix = string.Empty;
            char last = input[input.Length - 1];
            if (char.IsLetter(last))
            {
                suffix = " " + ConvertToPhonetic(last);
            }

            if (!string.IsNullOrEmpty(suffix))
            {
                input = input.Substring(0, input.Length - 1) + suffix;
            }

            string numbers = StringUtilities.ReturnNumbersInString(input);

            if (numbers.Length < 4)
            {
                if (numbers.Length == 3)
                {
                    char c3 = numbers[0];
                    int twoRest = int.Parse(numbers.Substring(1, 2));

                    if (twoRest < 10)
                    {
                        return $"{numbers[0]} {numbers[1]} {numbers[2]}";
                    }
                    else
                    {
                        string spokenRest = StringUtilities.NumberToWords(twoRest);
                        return $"{c3} {spokenRest}{suffix}";
                    }
                }
                else
                {
                    // shorter than 3 digits: just echo back the original input
                    return input;
                }
            }

            // -- parse each pair of digits into words --

            string first;
            if (numbers.Substring(0, 1) == "0")
            {
                string a = StringUtilities.NumberToWords(0);
                string b = " ";
                char _1 = numbers[1];
                first = a + b + StringUtilities.NumberToWords(int.Parse(_1.ToString()));
            }
            else
            {
                first = numbers.Substring(0, 2);
                first = StringUtilities.ReturnNumbersInString(first);
                first = StringUtilities.NumberToWords(int.Parse(first));
            }

            string second;
            if (numbers.Substring(2, 1) == "0")
            {
                string a = StringUtilities.NumberToWords(0);
                string b = " ";
                char _3 = numbers[3];
                second = a + b + StringUtilities.NumberToWords(int.Parse(_3.ToString()));
            }
            else
            {
                second = numbers.Substring(2, 2);
                second = StringUtilities.ReturnNumbersInString(second);
                second = StringUtilities.NumberToWords(int.Parse(second));
            }

            return $"{first} {second}{suffix}";
        }
        else
        {
            string returnString = string.Empty;
            foreach (var c in input)
            {
                if (char.IsDigit(c))
                {
                    returnString += StringUtilities.NumberToWords(int.Parse(c.ToString()));
                }
                else
                {
                    returnString += StringUtilities.ConvertToPhonetic(c);
                }

                returnString += " ";
            }

            return returnString;
        }
    }

    public static string ParseRegistrationToSpoken(string input)
    {
        string returnString = string.Empty;
        foreach (var c in input)
        {
            if (char.IsLetterOrDigit(c))
            {
                if (char.IsDigit(c))
                {
                    returnString += StringUtilities.NumberToWords(int.Parse(c.ToString()));
                }
                else
                {
                    returnString += StringUtilities.ConvertToPhonetic(c);
                }

                returnString += " ";
            }

        }

        return returnString;
    }

    public static TextSpeakPhrase ReturnTextSpeakFrequencyByAirport(string airportIcao, Frequency targetFrequency, Phraseology region, CommonData commonData, string targetRunway, bool parseAsShorthand = false)
    {
        var airport = commonData.AirportData.AirportsByIcao[airportIcao];

        var freqDetails = airport.ReturnCommDetailsByFrequency(targetFrequency, targetRunway);

        string text = StringUtilities.RemoveAllButOneTrailingZero(freqDetails.commValue);

        if (parseAsShorthand)
        {
            text = text.Replace("121", string.Empty);
        }

        string textOutput = text;

        text = StringUtilities.ParseRadioShorthandToWords(text, region);

        text = text.Replace(".", WordConverter.PointDecimal(region));

        string speak = text;

        TextSpeakPhrase ts = new TextSpeakPhrase(textOutput, speak);

        return ts;
    }

    public static TextSpeakPhrase ReturnTextSpeakFrequencyByComm(string commValue, Phraseology region)
    {
        string text = StringUtilities.RemoveAllButOneTrailingZero(commValue);

        var returnText = ParseRadioShorthandToWords(text, region);
        string speak = returnText.Replace(".", WordConverter.PointDecimal(region));

        TextSpeakPhrase ts = new TextSpeakPhrase(text, speak);

        return ts;
    }

    public static TextSpeakPhrase ParseTaxiRouteFull(TaxiReadback taxiReadback, Phraseology region, CommonData commonData)
    {
        var taxiRoute = ParseTaxiRoute(taxiReadback, commonData);
        var taxiWaypoints = ParseTaxiHoldShort(taxiReadback, true, region);

        string textString = taxiRoute.text + taxiWaypoints.text;
        string speakString = taxiRoute.speak + taxiWaypoints.speak;

        return new TextSpeakPhrase(textString, speakString);
    }

    public static TextSpeakPhrase ParseTaxiRoute(TaxiReadback taxiReadback, CommonData commonData)
    {
        return ParseTaxiRoute(taxiReadback, commonData, null);
    }

    public static TextSpeakPhrase ParseTaxiRoute(TaxiReadback taxiReadback, CommonData commonData, Phraseology? regionOverride = null)
    {
        StringBuilder textSb = new StringBuilder();
        StringBuilder speakSb = new StringBuilder();

        textSb.Append("Enter taxiway ");
        speakSb.Append("Enter taxiway ");

        string toParseText = string.Join(" ", taxiReadback.taxiIcao.Where(name => !name.StartsWith("XRW")));

        //Account for N532, N030, etc bugging out with the phonetics
        bool hasReplacedPhonetics = false;
        if(taxiReadback.taxiIcao.Count == 1)
        {
            if (taxiReadback.taxiIcao[0].Length == 4)
            {
                var firstLetter = taxiReadback.taxiIcao[0][0];
                var lastLetter = taxiReadback.taxiIcao[0][^1];

                if (char.IsNumber(firstLetter) && char.IsNumber(lastLetter))
                {
                    hasReplacedPhonetics = true;
                    toParseText = firstLetter + " " + taxiReadback.taxiIcao[0].Substring(1, 2) + " " + lastLetter;
                }
            }
        }
        if(!hasReplacedPhonetics)
        {
            toParseText = WordConverter.ConvertPhoneticToLettersExcludingTaxiways(toParseText);
        }

        var toParseWords = ReturnWordsInStringAsList(toParseText);

        for (int i = 0; i < toParseWords.Count; i++)
        {
            var toParseWord = toParseWords[i];
            if (toParseWord.Length >= 2)
            {
                var parsedWord = WordConverter.ConvertTaxiways(toParseWord);
                toParseWords[i] = parsedWord;
            }
        }

        // Join back into a single string
        string toParseTextStringJoined = string.Join(" ", toParseWords);
        char[] taxiArray = toParseTextStringJoined.ToCharArray();

        string wordMerge = "";
        for (int i = 0; i < taxiArray.Length; i++)
        {
            if (char.IsUpper(taxiArray[i]) && taxiArray[i] != 'X')
            {
                wordMerge += taxiArray[i];
            }
            if (taxiArray[i] == ',')
            {
                if (!string.IsNullOrEmpty(wordMerge))
                {
                    textSb.Append(wordMerge);
                    textSb.Append(", ");
                    wordMerge = "";
                }
            }
        }

        // Output the result
        string taxiText = toParseTextStringJoined;
        string taxiFormat = taxiText.Replace(", ", " ");

        // Special characters (numbers, L, R, etc.)
        string[] taxiSpecial = taxiFormat.Split(' ');
        string taxiCombine = "";

        if (!taxiSpecial.Any(s => s.Contains("S2")))
        {

            foreach (string s in taxiSpecial)
            {
                if (s.Length == 1)
                {
                    taxiCombine += s;
                    textSb.Append(taxiCombine.Replace(",", ""));
                    textSb.Append(", ");
                    taxiCombine = "";
                }
                else
                {
                    if (s.Length >= 2)
                    {
                        taxiCombine += s.Substring(1);
                        string l = s.Substring(1);
                        textSb.Append(l.Replace(",", ""));
                        textSb.Append(", ");
                        taxiCombine = "";
                    }
                }
            }

            textSb.Append(" ");
        }

        // Speak conversion
        string speakInterpret = string.Join(" ", taxiReadback.taxiIcao.Where(name => !name.StartsWith("XRW")));

        //Account for N532, N030, etc bugging out with the phonetics
        if (!hasReplacedPhonetics)
        {
            speakInterpret = WordConverter.ConvertPhoneticToLetters(speakInterpret);
        }

        // Pads lone taxiway letters with a "1" so the spoken string carries a designator. Each
        // letter is matched only with a space on both sides or at the very end.
        speakInterpret = speakInterpret.Replace(" A ", " A1 ");
        if (speakInterpret.EndsWith(" A")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " A1";
        speakInterpret = speakInterpret.Replace(" B ", " B1 ");
        if (speakInterpret.EndsWith(" B")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " B1";
        speakInterpret = speakInterpret.Replace(" C ", " C1 ");
        if (speakInterpret.EndsWith(" C")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " C1";
        speakInterpret = speakInterpret.Replace(" D ", " D1 ");
        if (speakInterpret.EndsWith(" D")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " D1";
        speakInterpret = speakInterpret.Replace(" E ", " E1 ");
        if (speakInterpret.EndsWith(" E")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " E1";
        speakInterpret = speakInterpret.Replace(" F ", " F1 ");
        if (speakInterpret.EndsWith(" F")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " F1";
        speakInterpret = speakInterpret.Replace(" G ", " G1 ");
        if (speakInterpret.EndsWith(" G")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " G1";
        speakInterpret = speakInterpret.Replace(" H ", " H1 ");
        if (speakInterpret.EndsWith(" H")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " H1";
        speakInterpret = speakInterpret.Replace(" J ", " J1 ");
        if (speakInterpret.EndsWith(" J")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " J1";
        // Uses a trailing space like the A to J replacements above, so " K" inside a longer word
        // such as " Kilo" is left alone.
        speakInterpret = speakInterpret.Replace(" K ", " K1 ");
        if (speakInterpret.EndsWith(" K")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " K1";
        speakInterpret = speakInterpret.Replace(" L ", " L1 ");
        if (speakInterpret.EndsWith(" L")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " L1";
        speakInterpret = speakInterpret.Replace(" M ", " M1 ");
        if (speakInterpret.EndsWith(" M")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " M1";
        speakInterpret = speakInterpret.Replace(" N ", " N1 ");
        if (speakInterpret.EndsWith(" N")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " N1";
        speakInterpret = speakInterpret.Replace(" P ", " P1 ");
        if (speakInterpret.EndsWith(" P")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " P1";
        speakInterpret = speakInterpret.Replace(" R ", " R1 ");
        if (speakInterpret.EndsWith(" R")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " R1";
        speakInterpret = speakInterpret.Replace(" S ", " S1 ");
        if (speakInterpret.EndsWith(" S")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " S1";
        speakInterpret = speakInterpret.Replace(" T ", " T1 ");
        if (speakInterpret.EndsWith(" T")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " T1";
        speakInterpret = speakInterpret.Replace(" V ", " V1 ");
        if (speakInterpret.EndsWith(" V")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " V1";
        speakInterpret = speakInterpret.Replace(" W ", " W1 ");
        if (speakInterpret.EndsWith(" W")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " W1";
        speakInterpret = speakInterpret.Replace(" Y ", " Y1 ");
        if (speakInterpret.EndsWith(" Y")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " Y1";
        speakInterpret = speakInterpret.Replace(" Z ", " Z1 ");
        if (speakInterpret.EndsWith(" Z")) speakInterpret = speakInterpret.Substring(0, speakInterpret.Length - 2) + " Z1";

        speakSb.Append(speakInterpret);
        speakSb.Append(" ");

        return new TextSpeakPhrase(textSb.ToString().TrimEnd(' ', ','), speakSb.ToString().TrimEnd());
    }

    public static TextSpeakPhrase ParseTaxiCrossings(TaxiReadback taxiReadback)
    {
        StringBuilder taxiText = new StringBuilder();
        StringBuilder taxiSpeak = new StringBuilder();

        foreach (string taxiWaypoint in taxiReadback.taxiIcao)
        {
            if (taxiWaypoint.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
            {
                string runwayId = taxiWaypoint.Substring(3);

                string spokenRunwayId = FormatRunwayIdSpoken(runwayId);

                if (taxiText.Length > 0)
                {
                    taxiText.Append(", ");
                    taxiSpeak.Append(", ");
                }

                taxiText.Append("cross runway " + runwayId);
                taxiSpeak.Append("cross runway " + spokenRunwayId);
            }
        }

        return new TextSpeakPhrase(taxiText.ToString(), taxiSpeak.ToString());
    }

    private static string FormatRunwayIdSpoken(string runwayId)
    {
        StringBuilder spokenDesignator = new StringBuilder();

        // Process each character in the runway ID
        foreach (char c in runwayId)
        {
            if (char.IsDigit(c))
            {
                if (spokenDesignator.Length > 0)
                {
                    spokenDesignator.Append(' ');
                }

                spokenDesignator.Append(ToSpokenNumber(c));
            }
            else if (c == 'L')
            {
                spokenDesignator.Append(" Left");
            }
            else if (c == 'R')
            {
                spokenDesignator.Append(" Right");
            }
            else if (c == 'C')
            {
                spokenDesignator.Append(" Center");
            }
        }

        return spokenDesignator.ToString();
    }

    public static string ParseGateNameSpoken(GateDetails.GateType gateType, int gateNumber, string gateName, string gateSuffix, CommonData commonData)
    {
        string parsedGateName = gateName.ToLower();
        parsedGateName = parsedGateName.Replace("_", string.Empty);
        parsedGateName = parsedGateName.Replace("none", string.Empty);
        parsedGateName = parsedGateName.Replace("gate", string.Empty);
        parsedGateName = parsedGateName.Replace("ramp", string.Empty);
        parsedGateName = parsedGateName.Replace("parking", string.Empty);

        string parsedGateSuffix = gateSuffix.ToLower();
        parsedGateSuffix = parsedGateSuffix.Replace("_", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("none", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("gate", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("ramp", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("parking", string.Empty);
        parsedGateSuffix = parsedGateSuffix.ToUpper();

        if(parsedGateName.Length == 1)
        {
            parsedGateName = ParsePhoneticAlphabet(parsedGateName, commonData.PhoneticAlphabet);
        }

        if (parsedGateSuffix.Length == 1)
        {
            parsedGateSuffix = ParsePhoneticAlphabet(parsedGateSuffix, commonData.PhoneticAlphabet);
            parsedGateSuffix = parsedGateSuffix.Replace("Lima", "Left");
            parsedGateSuffix = parsedGateSuffix.Replace("Romeo", "Right");
        }

        string capitalizedGateType = CapitalizeFirstInSentence(gateType.ToString());

        return $"{capitalizedGateType} {parsedGateName} {gateNumber} {parsedGateSuffix}";
    }

    public static string ParseGateSampleName(int gateNumber, string gateName, string gateSuffix)
    {
        string parsedGateName = gateName.ToLower();
        parsedGateName = parsedGateName.Replace("_", string.Empty);
        parsedGateName = parsedGateName.Replace("none", string.Empty);
        parsedGateName = parsedGateName.Replace("gate", string.Empty);
        parsedGateName = parsedGateName.Replace("ramp", string.Empty);
        parsedGateName = parsedGateName.Replace("parking", string.Empty);
        parsedGateName = parsedGateName.ToUpper();

        string parsedGateSuffix = gateSuffix.ToLower();
        parsedGateSuffix = parsedGateSuffix.Replace("_", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("none", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("gate", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("ramp", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("parking", string.Empty);
        parsedGateSuffix = parsedGateSuffix.ToUpper();

        return $"{parsedGateName}{gateNumber}{parsedGateSuffix}";
    }

    public static string ParseGateName(GateDetails.GateType gateType, int gateNumber, string gateName, string gateSuffix)
    {
        string parsedGateName = gateName.ToLower();
        parsedGateName = parsedGateName.Replace("_", string.Empty);
        parsedGateName = parsedGateName.Replace("none", string.Empty);
        parsedGateName = parsedGateName.Replace("gate", string.Empty);
        parsedGateName = parsedGateName.Replace("ramp", string.Empty);
        parsedGateName = parsedGateName.Replace("parking", string.Empty);
        parsedGateName = parsedGateName.ToUpper();

        string parsedGateSuffix = gateSuffix.ToLower();
        parsedGateSuffix = parsedGateSuffix.Replace("_", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("none", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("gate", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("ramp", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("parking", string.Empty);
        parsedGateSuffix = parsedGateSuffix.ToUpper();

        string capitalizedGateType = CapitalizeFirstInSentence(gateType.ToString());

        return $"{capitalizedGateType} {parsedGateName}{gateNumber}{parsedGateSuffix}";
    }

    public static string TrimGateName(string gateName)
    {
        gateName = gateName.Replace("Gate", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Ramp", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Cargo", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Cargo Ramp", string.Empty, StringComparison.OrdinalIgnoreCase);

        gateName = gateName.Trim();

        return gateName;
    }

    public static TextSpeakPhrase ParseTaxiHoldShort(TaxiReadback taxiReadback, bool addPunctuation, Phraseology region)
    {
        StringBuilder textSb = new StringBuilder();
        StringBuilder speakSb = new StringBuilder();

        if (taxiReadback.runwayHoldShorts.Count > 0)
        {
            if (addPunctuation)
            {
                textSb.Append(". ");
                speakSb.Append(". ");
            }

            StringBuilder textHoldShortSb = new StringBuilder();
            StringBuilder speakHoldShortSb = new StringBuilder();

            if (addPunctuation)
            {
                textHoldShortSb.Append(" Hold short runway ");
                speakHoldShortSb.Append(" Hold short runway ");
            }
            else
            {
                textHoldShortSb.Append(" hold short runway ");
                speakHoldShortSb.Append(" hold short runway ");
            }

            string runwayIdentifier = RunwayRemoveLeadingZeroForRegion(taxiReadback.runwayHoldShorts[0].RunwayIdentifier, region);

            textHoldShortSb.Append(runwayIdentifier);
            speakHoldShortSb.Append(runwayIdentifier);
            speakHoldShortSb.Replace("L", " Left");
            speakHoldShortSb.Replace("C", " Center");
            speakHoldShortSb.Replace("R", " Right");

            textSb.Append(textHoldShortSb);
            speakSb.Append(speakHoldShortSb);
        }

        var returnText = textSb.ToString();
        var returnSpeak = speakSb.ToString();

        return new TextSpeakPhrase(returnText, returnSpeak);
    }

    public static (string, TextSpeakPhrase) ReturnAltimeterParsed(string metar, Phraseology region)
    {
        var returns = GetQNHOrAltimeterFromMetar(region, metar, false);
        var returnValue = returns.Item1;
        region = returns.Item2;

        if (string.IsNullOrEmpty(returnValue))
        {
            return (region == Phraseology.FAA ? "Altimeter" : "QNH", new TextSpeakPhrase(string.Empty, string.Empty));
        }

        string text;
        string speak;
        string p;

        if (region == Phraseology.FAA)
        {
            text = returnValue;
            speak = "altimeter " + returnValue;
            p = "Altimeter";
        }
        else
        {
            text = "QNH " + returnValue;
            speak = "QNH " + returnValue;
            p = "QNH";
        }

        TextSpeakPhrase ts = new TextSpeakPhrase(text, speak);

        return (p, ts);
    }

    public static TextSpeakPhrase CalculateQFE(string qnhString, int elevationFeet)
    {
        if (!int.TryParse(qnhString, out int calculatedQNH))
        {
            return new TextSpeakPhrase("QFE 1013", "Q F E 1013");
        }

        var readbackChangeInInHg = UnityEngine.Mathf.RoundToInt(calculatedQNH - (elevationFeet / 27.0f));
        string readbackChangeString = readbackChangeInInHg.ToString();
        return new TextSpeakPhrase("QFE " + readbackChangeString, "Q F E " + readbackChangeString);
    }

    public static bool ReturnIsLLMQuestion(string input)
    {
        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Do I", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)May I", RegexOptions.IgnoreCase))
        {
            return true;
        }
        
        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)What is", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Can you tell me", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)What if", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Am I", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)When can", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)When am", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)When may", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Did I", RegexOptions.IgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static string ParsePhoneticAlphabet(string input, PhoneticAlphabet phoneticAlphabet)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        input = input.ToUpper();

        StringBuilder result = new StringBuilder();

        for (int i = 0; i < input.Length; i++)
        {
            string currentChar = input[i].ToString();

            //Has to handle suffixes that occur after a hypen and should not be converted, K-5 should stay as is
            if (!phoneticAlphabet.Alphabet.ContainsKey(currentChar))
            {
                if(currentChar == "-")
                {
                    result.Append(input.Substring(i));
                    return result.ToString();
                }

                result.Append(currentChar);

                // Add space after character if it's not the last character.
                if (i < input.Length - 1)
                {
                    result.Append(" ");
                }
            }
            else
            {
                result.Append(phoneticAlphabet.Alphabet[currentChar]);

                // Add space after character if it's not the last character
                if (i < input.Length - 1)
                {
                    result.Append(" ");
                }
            }
        }

        return result.ToString();

    }

    public static string ParseReplacementTags(string input, string tag1Start, string tag1End, string tag2Start, string tag2End)
    {
        if(!input.Contains(tag1Start))
        {
            return input;
        }

        string returnString = input;
        while (returnString.Contains(tag1Start))
        {
            if(!returnString.Contains(tag1End))
            {
                break;
            }

            var replacement = returnString.GetStringBetweenTags(tag1Start, tag1End);

            var phraseWithTags = returnString.GetStringWithTags(tag1Start, tag1End);
            returnString = returnString.Replace(phraseWithTags, replacement);

            if(returnString.Contains(tag2Start) && returnString.Contains(tag2End))
            {
                phraseWithTags = returnString.GetStringWithTags(tag2Start, tag2End);
                returnString = returnString.Replace(phraseWithTags, string.Empty);
            }
        }

        return returnString;
    }

    public static string GetCompassDirectionCardinal(float bearing)
    {
        bearing = bearing % 360;
        if (bearing < 0) bearing += 360;

        if (bearing > 337.5f || bearing < 22.5f)
        {
            return "north";
        }
        else if (bearing >= 22.5f && bearing < 67.5f)
        {
            return "northeast";
        }
        else if (bearing >= 67.5f && bearing < 112.5f)
        {
            return "east";
        }
        else if (bearing >= 112.5f && bearing < 157.5f)
        {
            return "southeast";
        }
        else if (bearing >= 157.5f && bearing < 202.5f)
        {
            return "south";
        }
        else if (bearing >= 202.5f && bearing < 247.5f)
        {
            return "southwest";
        }
        else if (bearing >= 247.5f && bearing < 292.5f)
        {
            return "west";
        }
        else
        {
            return "northwest";
        }

    }

    public static string GetCompassDirectionCardinalPrimaryPoints(float bearing)
    {
        bearing = bearing % 360;
        if (bearing < 0) bearing += 360;

        if (bearing >= 315 || bearing < 45)
        {
            return "north";
        }
        else if (bearing >= 45 && bearing < 135)
        {
            return "east";
        }
        else if (bearing >= 135 && bearing < 225)
        {
            return "south";
        }
        else if (bearing >= 225 && bearing < 315)
        {
            return "west";
        }

        return "north";
    }

    public static List<string> ReturnCompassSpokenVariants(string cardinal)
    {
        List<string> returnList = new List<string>();

        switch (cardinal)
        {
            case "north":
                returnList.Add("n");
                returnList.Add("north");
                break;
            case "northeast":
                returnList.Add("ne");
                returnList.Add("northeast");
                returnList.Add("north east");
                break;
            case "northwest":
                returnList.Add("nw");
                returnList.Add("northwest");
                returnList.Add("north west");
                break;
            case "south":
                returnList.Add("s");
                returnList.Add("south");
                break;
            case "southeast":
                returnList.Add("se");
                returnList.Add("southeast");
                returnList.Add("south east");
                break;
            case "southwest":
                returnList.Add("sw");
                returnList.Add("southwest");
                returnList.Add("south west");
                break;
            case "east":
                returnList.Add("e");
                returnList.Add("east");
                break;
            case "west":
                returnList.Add("w");
                returnList.Add("west");
                break;
        }

        return returnList;
    }

    public static TextSpeakPhrase GetCompassDirectionClock(float bearing)
    {
        if (bearing >= 345 || bearing < 15)
        {
            return new TextSpeakPhrase("12 o' clock", "twelve o' clock");
        }
        else if (bearing >= 15 && bearing < 45)
        {
            return new TextSpeakPhrase("1 o' clock", "one o' clock");
        }
        else if (bearing >= 45 && bearing < 75)
        {
            return new TextSpeakPhrase("2 o' clock", "two o' clock");
        }
        else if (bearing >= 75 && bearing < 105)
        {
            return new TextSpeakPhrase("3 o' clock", "three o' clock");
        }
        else if (bearing >= 105 && bearing < 135)
        {
            return new TextSpeakPhrase("4 o' clock", "four o' clock");
        }
        else if (bearing >= 135 && bearing < 165)
        {
            return new TextSpeakPhrase("5 o' clock", "five o' clock");
        }
        else if (bearing >= 165 && bearing < 195)
        {
            return new TextSpeakPhrase("6 o' clock", "six o' clock");
        }
        else if (bearing >= 195 && bearing < 225)
        {
            return new TextSpeakPhrase("7 o' clock", "seven o' clock");
        }
        else if (bearing >= 225 && bearing < 255)
        {
            return new TextSpeakPhrase("8 o' clock", "eight o' clock");
        }
        else if (bearing >= 255 && bearing < 285)
        {
            return new TextSpeakPhrase("9 o' clock", "nine o' clock");
        }
        else if (bearing >= 285 && bearing < 315)
        {
            return new TextSpeakPhrase("10 o' clock", "ten o' clock");
        }
        else
        {
            return new TextSpeakPhrase("11 o clock", "eleven o' clock");
        }
    }

    public static int FeetToDisplayMeters(int feet)
    {
        float meters = feet * 0.3048f;

        if (meters >= 1000)
        {
            return UnityEngine.Mathf.RoundToInt(meters / 100) * 100;
        }
        else
        {
            return UnityEngine.Mathf.RoundToInt(meters / 50) * 50;
        }
    }

    public static TextSpeakPhrase ReturnAltitudeAsFlightLevel(int altitude, Phraseology region)
    {
        TextSpeakPhrase returnString = new TextSpeakPhrase();

        int fl = altitude / 100;
        bool isClean = region == Phraseology.ICAO && fl % 100 == 0;

        string parsedNumStringForText = fl.ToString("000");
        returnString.speak = isClean ? "flight level " + NumberToWords(fl) : "flight level " + parsedNumStringForText;
        returnString.text = "FL" + parsedNumStringForText;

        return returnString;
    }

    public static TextSpeakPhrase ReturnAltitudeBelowFlightLevel(int altitude, Phraseology region, bool useMeters = false)
    {
        if (useMeters)
        {
            int meters = FeetToDisplayMeters(altitude);
            return new TextSpeakPhrase(meters.ToString("N0") + "m", NumberToWords(meters) + " meters");
        }

        string parsedAltString = altitude.ToString("N0");
        string parsedAltString2 = altitude.ToString();
        parsedAltString2 = parsedAltString2.Replace(",", string.Empty);
        TextSpeakPhrase returnString = new TextSpeakPhrase();
        returnString.text = parsedAltString;
        // RANDOMIZE for the AI to randomly select to use one word for the number if in FAA airspace
        int i = UnityEngine.Random.Range(0, 2);

        if (i == 0 && region == Phraseology.FAA)
        {
            string words = NumberToWords(altitude);

            if (altitude >= 10000 && altitude < 100000)
            {
                string d1 = parsedAltString2.Substring(0, 1);
                string d2 = parsedAltString2.Substring(1, 1);

                returnString.speak = d1 + " " + d2 + " " + words;
            }
            else
            {
                returnString.speak = words;
            }
        }
        else if (parsedAltString2.Length >= 5)
        {
            string d1 = parsedAltString2.Substring(0, 1);
            string d2 = parsedAltString2.Substring(1, 1);
            string d3 = parsedAltString2.Substring(2, 3);
            string addon = string.Empty;
            if (d3 != "000")
            {
                addon = NumberToWords(int.Parse(d3));
            }
            returnString.speak = d1 + " " + d2 + " thousand " + addon + " feet";
        }
        else
        {
            returnString.speak = NumberToWords(altitude) + " feet";
        }

        return returnString;
    }

    public static TextSpeakPhrase ReturnAltitudeDynamic(int altitude, int transAlt, Phraseology region, out bool belowFl, bool parseAsSimpleNumbers, bool useMeters = false)
    {
        bool showFlightLevel;
        if (useMeters)
        {
            belowFl = true;

            if(parseAsSimpleNumbers) 
            {  
                var meters = FeetToDisplayMeters(altitude);
                return new TextSpeakPhrase(meters.ToString("N0"), meters.ToString()); ;
            }

            return ReturnAltitudeBelowFlightLevel(altitude, region, true);
        }

        if (region == Phraseology.FAA)
        {
            transAlt = 18000;
        }
        else if (transAlt == 0) transAlt = 6000;

        if (region == Phraseology.FAA)
        {
            showFlightLevel = altitude >= transAlt;
        }
        else
        {
            showFlightLevel = altitude > transAlt;
        }

        belowFl = !showFlightLevel;

        if (!showFlightLevel)
        {
            if (!parseAsSimpleNumbers)
            {
                return ReturnAltitudeBelowFlightLevel(altitude, region);
            }
            else
            {
                return new TextSpeakPhrase(altitude.ToString("N0"), altitude.ToString());
            }
            
        }
        else
        {
            return ReturnAltitudeAsFlightLevel(altitude, region);
        }
    }

    public static string AddSpacesBetweenCharacters(string input)
    {
        char[] chars = input.ToCharArray();

        return chars.Aggregate(string.Empty, (c, i) => c + i + " ");
    }

    public static string GetStringBetweenTags(this string value, string startTag, string endTag)
    {
        if(value.Contains(startTag) && value.Contains(endTag))
        {
            var startIndex = value.IndexOf(startTag) + startTag.Length;
            return value.Substring(startIndex, value.IndexOf(endTag) - startIndex);
        }
        else
        {
            return null;
        }
    }

    public static TextSpeakPhrase ReturnTextSpeakTime(int startHour, int startMinute, int addMinutes)
    {
        int totalMinutes = startMinute + addMinutes;

        int hoursToAdd = totalMinutes / 60;
        int newHour = (startHour + hoursToAdd) % 24;

        int newMinute = totalMinutes % 60;

        string textHour = StringUtilities.NumberToWords(newHour);
        string textMinute = newMinute == 0 ? "hundred" : StringUtilities.NumberToWords(newMinute);
        return new TextSpeakPhrase($"{newHour:D2}:{newMinute:D2}", textHour + " " +  textMinute);
    }

    private static string ReplaceWordWithNumber(Match match)
    {
        string word = match.Value.ToLower();

        foreach (var pair in NumberWords)
        {
            if(word.Contains(pair.Key))
            {
                word = word.Replace(pair.Key, pair.Value.ToString());
            }

        }

        return word;
    }

    private static string ReplaceWordWithNumber(string input)
    {
        string word = input.ToLower();

        foreach (var pair in NumberWords)
        {
            if (word.Contains(pair.Key))
            {
                word = word.Replace(pair.Key, pair.Value.ToString());
            }
        }

        return word;
    }

    public static string RemoveWordNumbersNextToActualNumber(string input)
    {
        string pattern = "(\\d+| )?(zero|one|two|three|four|five|six|seven|eight|nine)(\\d+| )?|\\d+\\.\\d+";

        // Replaces number-words found next to numbers with their numeral counterparts
        return Regex.Replace(input, pattern, new MatchEvaluator(ReplaceWordWithNumber));
    }

    public static string RemoveSpacesBetweenNumbersWithDecimal(string input)
    {
        input = input.Replace(" . ", ".");
        input = input.Replace(". ", ".");
        input = input.Replace(" .", ".");

        // Regular expression to match numbers followed by spaces and then another number
        Regex regex = new Regex(@"(\d+(\.\d+)?)\s+(\d+(\.\d+)?)");

        // Replace matches with the concatenated numbers
        return regex.Replace(input, "$1$3");
    }

    public static string RemoveSpacesBetweenNumbers(string input)
    {
        // This regex targets spaces that are between two numbers
        string pattern = @"(?<=\b\d+)\s+(?=\d+\b)";
        return Regex.Replace(input, pattern, "");
    }

    /// <summary>
    /// Removes a single non-digit character that sits between a number and its decimal part,
    /// i.e. 118x.5 becomes 118.5
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string RemoveLettersInMiddleOfDecimalNumber(string input)
    {
        return Regex.Replace(input, @"(\d+)\D(\.\d+)", "$1$2");
    }

    public static string GetStringWithTags(this string value, string startTag, string endTag)
    {
        if (value.Contains(startTag) && value.Contains(endTag))
        {
            var startIndex = value.IndexOf(startTag);
            return value.Substring(startIndex, value.IndexOf(endTag) + endTag.Length - startIndex);
        }
        else
        {
            return null;
        }
    }

    public static int ReturnNumberOfWordsInPhrase(string input)
    {
        char[] delimiters = new char[] { ' ', '\r', '\n' };

        return input.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    public static string ParseStarNamePhoneticSpoken(string input, PhoneticAlphabet alphabet)
    {
        if (!ReturnHasNumbersInString(input)) return input;

        char last = input.Last();
        if (!char.IsLetter(last)) return input;

        string nato = alphabet.Alphabet[last.ToString()];

        return input[..^1] + " " + nato;
    }

    public static List<string> ReturnWordsInStringAsList(string input)
    {
        List<string> returnList = new List<string>();

        string[] words = input.Split(' ');

        foreach (string word in words)
        {
            if (!string.IsNullOrEmpty(word))
            {
                returnList.Add(word);
            }
        }

        return returnList;
    }

    public static int CountWordsInString(string input)
    {
        var words = ReturnWordsInStringAsList(input);
        return words.Count;
    }

    public static string RemoveDecimalsNotWithinDigits(string input)
    {
        return Regex.Replace(input, @"(?<!\d)\.|\.(?!\d)", "");
    }

    public static string ReturnNumbersInString(string input, bool includeDecimal = false)
    {
        StringBuilder resultString = new StringBuilder();

        foreach (char c in input)
        {
            if (char.IsDigit(c) || (includeDecimal && c == '.'))
            {
                if (!includeDecimal || (c == '.') || char.IsDigit(c))
                {
                    resultString.Append(c);
                }
            }
        }

        return resultString.ToString();
    }

    public static string ReturnStringWithoutNumbers(string input)
    {
        StringBuilder resultString = new StringBuilder();

        foreach (char c in input)
        {
            if (!char.IsDigit(c))
            {
                resultString.Append(c);
            }
        }

        return resultString.ToString();
    }

    public static bool ReturnHasNumbersInString(string input)
    {
        foreach (char c in input)
        {
            if (char.IsDigit(c))
            {
                return true;
            }
        }

        return false;
    }

    public static string ParseRadioShorthandToWords(string commValue, Phraseology region)
    {
        if (region == Phraseology.ICAO)
        {
            return commValue;
        }

        var inputString = ReturnNumbersInString(commValue);

        if (inputString.Length < 5)
        {
            return commValue;
        }

        if(commValue.Contains('.') && commValue.Split(".")[0].Contains("20"))
        {
            return commValue;
        }

        int i = UnityEngine.Random.Range(0, 10);
        if (i != 0)
        {
            return commValue;
        }

        commValue = StringUtilities.ReturnNumbersInString(commValue, true);

        if (commValue[0] == '1')
        {
            commValue = commValue.Remove(0, 1);
        }

        commValue = commValue.Replace(".", " ");
        commValue = commValue.Replace("  ", " ");

        return commValue;
    }

    public static string ReturnCommAsShorthand(string commValue, CommonData commonData)
    {
        commValue = StringUtilities.ReturnNumbersInString(commValue, true);

        if (commValue[0] == '1')
        {
            commValue = commValue.Insert(3, " ");
            commValue = commValue.Remove(0, 1);
        }

        commValue = commValue.Replace(".", " ");
        commValue = commValue.Replace("  ", " ");

        return commValue;
    }

    /// <summary>
    /// Returns a copy of this string in which all instances of a whole word are
    /// replaced with another whole word.
    /// By default, a case-insensitive comparison is used and the entire original string is returned if no instances of the text are found.
    /// </summary>
    /// <param name="original">The original string to be modified.</param>
    /// <param name="wordToFind">The text that will be detected in the parsed string.</param>
    /// <param name="replacement">The replacement text that will be inserted in
    /// place of each occurrence of the exact text.</param>
    /// <param name="regexOptions">Regular expression options used when finding and replacing a text.</param>
    public static string ReplaceWholeWord(this string original, string wordToFind, string replacement, RegexOptions regexOptions = RegexOptions.IgnoreCase)
    {
        string pattern = String.Format(@"\b{0}\b", wordToFind);
        return Regex.Replace(original, pattern, replacement, regexOptions);
    }

    public static string ReturnPhoneticLetter(string input)
    {
        string inputToLower = input.ToLower();

        if(inputToLower.Contains("alpha")) { inputToLower = inputToLower.Replace("alpha", "a"); }
        if(inputToLower.Contains("bravo")) { inputToLower = inputToLower.Replace("bravo", "b"); }
        if(inputToLower.Contains("charlie")) { inputToLower = inputToLower.Replace("charlie", "c"); }
        if(inputToLower.Contains("delta")) { inputToLower = inputToLower.Replace("delta", "d"); }
        if(inputToLower.Contains("echo")) { inputToLower = inputToLower.Replace("echo", "e"); }
        if(inputToLower.Contains("foxtrot")) { inputToLower = inputToLower.Replace("foxtrot", "f"); }
        if(inputToLower.Contains("golf")) { inputToLower = inputToLower.Replace("golf", "g"); }
        if(inputToLower.Contains("gulf")) { inputToLower = inputToLower.Replace("gulf", "g"); }
        if(inputToLower.Contains("hotel")) { inputToLower = inputToLower.Replace("hotel", "h"); }
        if(inputToLower.Contains("india")) { inputToLower = inputToLower.Replace("india", "i"); }
        if(inputToLower.Contains("juliet")) { inputToLower = inputToLower.Replace("juliet", "j"); }
        if(inputToLower.Contains("kilo")) { inputToLower = inputToLower.Replace("kilo", "k"); }
        if(inputToLower.Contains("lima")) { inputToLower = inputToLower.Replace("lima", "l"); }
        if(inputToLower.Contains("leema")) { inputToLower = inputToLower.Replace("leema", "l"); }
        if(inputToLower.Contains("mike")) { inputToLower = inputToLower.Replace("mike", "m"); }
        if(inputToLower.Contains("november")) { inputToLower = inputToLower.Replace("november", "n"); }
        if(inputToLower.Contains("papa")) { inputToLower = inputToLower.Replace("papa", "p"); }
        if(inputToLower.Contains("quebec")) { inputToLower = inputToLower.Replace("quebec", "q"); }
        if(inputToLower.Contains("romeo")) { inputToLower = inputToLower.Replace("romeo", "r"); }
        if(inputToLower.Contains("sierra")) { inputToLower = inputToLower.Replace("sierra", "s"); }
        if(inputToLower.Contains("tango")) { inputToLower = inputToLower.Replace("tango", "t"); }
        if(inputToLower.Contains("uniform")) { inputToLower = inputToLower.Replace("uniform", "u"); }
        if(inputToLower.Contains("victor")) { inputToLower = inputToLower.Replace("victor", "v"); }
        if(inputToLower.Contains("whiskey")) { inputToLower = inputToLower.Replace("whiskey", "w"); }
        if(inputToLower.Contains("x-ray")) { inputToLower = inputToLower.Replace("x-ray", "x"); }
        if(inputToLower.Contains("xray")) { inputToLower = inputToLower.Replace("xray", "x"); }
        if(inputToLower.Contains("yankee")) { inputToLower = inputToLower.Replace("yankee", "y"); }
        if(inputToLower.Contains("zulu")) { inputToLower = inputToLower.Replace("zulu", "z"); }

        return inputToLower;

    }

    public static string ReturnLeftRightLetter(string input)
    {
        string inputToLower = input.ToLower();

        if (inputToLower.Contains("left"))
        {
            inputToLower = inputToLower.Replace("left", "l");
        }

        if (inputToLower.Contains("right"))
        {
            inputToLower = inputToLower.Replace("right", "r");
        }

        return inputToLower;
    }

    public static string CapitalizeIndividualLetters(string input)
    {
        if(input == "a") { input = "A"; }
        if(input == "b") { input = "B"; }
        if(input == "c") { input = "C"; }
        if(input == "d") { input = "D"; }
        if(input == "e") { input = "E"; }
        if(input == "f") { input = "F"; }
        if(input == "g") { input = "G"; }
        if(input == "h") { input = "H"; }
        if(input == "i") { input = "I"; }
        if(input == "j") { input = "J"; }
        if(input == "k") { input = "K"; }
        if(input == "l") { input = "L"; }
        if(input == "m") { input = "M"; }
        if(input == "n") { input = "N"; }
        if(input == "o") { input = "O"; }
        if(input == "p") { input = "P"; }
        if(input == "q") { input = "Q"; }
        if(input == "r") { input = "R"; }
        if(input == "s") { input = "S"; }
        if(input == "t") { input = "T"; }
        if(input == "u") { input = "U"; }
        if(input == "v") { input = "V"; }
        if(input == "w") { input = "W"; }
        if(input == "x") { input = "X"; }
        if(input == "y") { input = "Y"; }
        if(input == "z") { input = "Z"; }
        
        return input;
    }

    public static string CapitalizeLettersGroupedWithNumbers(string input)
    {
        string pattern = @"(\d+)([a-zA-Z]+)";
        
        return Regex.Replace(input, pattern, m => m.Groups[1].Value + m.Groups[2].Value.ToUpper());
    }

    public static string ConcatenateNumbersAndCapitalLetters(string text)
    {
        Regex regex = new Regex(@"([A-Z]+|\d+)");
        var matches = regex.Matches(text);
        
        int lastPos = 0;
        string result = "";
        
        foreach (Match match in matches)
        {
            if (lastPos != match.Index)
            {
                // Now adding space between groups of capital letters
                result += text.Substring(lastPos, match.Index - lastPos) + " ";
            }
            
            result += match.Value;
            lastPos = match.Index + match.Length;
        }
        
        if (lastPos != text.Length)
        {
            result += " " + text.Substring(lastPos);
        }

        return result.Trim();
    }
    
    public static string ConcatenateNumbers(string text)
    {
        Regex regex = new Regex(@"\d+");
        var matches = regex.Matches(text);
        string result = "";
        
        foreach (Match match in matches)
        {
            result += match.Value;
        }

        return result;
    }

    public static string ConvertToPhonetic(char inputChar)
    {
        char upperChar = Char.ToUpper(inputChar);
        switch (upperChar)
        {
            case 'A':
                return "alpha";
            case 'B':
                return "bravo";
            case 'C':
                return "charlie";
            case 'D':
                return "delta";
            case 'E':
                return "echo";
            case 'F':
                return "foxtrot";
            case 'G':
                return "golf";
            case 'H':
                return "hotel";
            case 'I':
                return "india";
            case 'J':
                return "juliet";
            case 'K':
                return "kilo";
            case 'L':
                return "lima";
            case 'M':
                return "mike";
            case 'N':
                return "november";
            case 'O':
                return "oscar";
            case 'P':
                return "papa";
            case 'Q':
                return "quebec";
            case 'R':
                return "romeo";
            case 'S':
                return "sierra";
            case 'T':
                return "tango";
            case 'U':
                return "uniform";
            case 'V':
                return "victor";
            case 'W':
                return "whiskey";
            case 'X':
                return "x-ray";
            case 'Y':
                return "yankee";
            case 'Z':
                return "zulu";
            default:
                return "unknown";
        }
    }

    public static string FirstCharToLowerCase(this string input)
    {
        if (!string.IsNullOrEmpty(input) && char.IsUpper(input[0]))
        {
            return char.ToLower(input[0]) + input.Substring(1);
        }
        else
        {
            return input;
        }
    }

    public static bool IsValidEmail(string email)
    {
        string pattern = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";
        return Regex.IsMatch(email, pattern);
    }

    public static (string, Phraseology) GetQNHOrAltimeterFromMetar(Phraseology region, string metar, bool addDecimal)
    {
        string returnString;
        Phraseology returnRegion = region;
        if (region == Phraseology.FAA)
        {
            returnString = GetAltimeterFromMetar(metar, addDecimal);
        }
        else
        {
            returnString = GetQNHFromMetar(metar);
        }

        // Tries the other region's format only when the first lookup is empty and the other
        // group exists.
        if (string.IsNullOrEmpty(returnString) && !string.IsNullOrEmpty(region == Phraseology.FAA ? GetQNHFromMetar(metar) : GetAltimeterFromMetar(metar, addDecimal)))
        {
            returnRegion = region == Phraseology.FAA ? Phraseology.ICAO : Phraseology.FAA;
            returnString = region == Phraseology.FAA ? GetQNHFromMetar(metar) : GetAltimeterFromMetar(metar, addDecimal);
        }

        return (returnString, returnRegion);
    }

    public static List<string> CollateTaxiPath(List<string> taxiPath)
    {
        if (taxiPath == null || taxiPath.Count == 0)
        {
            return new List<string>();
        }

        var collatedPath = new List<string>();
        string previousTaxiwayFullId = null;

        foreach (string taxiwayFullId in taxiPath)
        {
            if (taxiwayFullId.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
            {
                collatedPath.Add(taxiwayFullId);
            }

            else
            {
                if (taxiwayFullId == previousTaxiwayFullId)
                {
                    continue;
                }

                string currentPrefix = ExtractTaxiwayPrefix(taxiwayFullId);

                if (collatedPath.Count > 0 && previousTaxiwayFullId != null)
                {
                    string previousPrefix = ExtractTaxiwayPrefix(previousTaxiwayFullId);

                    if (currentPrefix == previousPrefix && taxiwayFullId != currentPrefix)
                    {
                        string lastEntry = collatedPath[collatedPath.Count - 1];

                        if (lastEntry.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                        {
                            for (int i = collatedPath.Count - 2; i >= 0; i--)
                            {
                                if (!collatedPath[i].StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (collatedPath[i] == currentPrefix)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        collatedPath[i] = currentPrefix;
                                        break;
                                    }

                                }
                            }
                        }
                        else
                        {
                            if (lastEntry != currentPrefix)
                            {
                                collatedPath[collatedPath.Count - 1] = currentPrefix;

                            }
                        }

                        previousTaxiwayFullId = taxiwayFullId;
                        continue;
                    }
                }

                collatedPath.Add(taxiwayFullId);
                previousTaxiwayFullId = taxiwayFullId;
            }
        }

        return collatedPath;
    }

    public static List<string> RemoveDuplicateEntriesFromStringList(List<string> input)
    {
        HashSet<string> seen = new HashSet<string>();
        List<string> output = new List<string>();

        foreach (string item in input)
        {
            if (!seen.Contains(item))
            {
                seen.Add(item);
                output.Add(item);
            }
        }

        return output;
    }

    private static string GetQNHFromMetar(string metar)
    {
        if(string.IsNullOrEmpty(metar))
        {
            return string.Empty;
        }

        var metarWords = ReturnWordsInStringAsList(metar);

        foreach(var metarWord in metarWords)
        {
            if(metarWord.StartsWith("Q"))
            {
                return ReturnNumbersInString(metarWord);
            }
        }

        return string.Empty;
    }

    private static string GetAltimeterFromMetar(string metar, bool addDecimal)
    {
        var metarWords = ReturnWordsInStringAsList(metar);

        foreach (var metarWord in metarWords)
        {
            if (metarWord.StartsWith("A") && metarWord != "AUTO" && metarWord.Length == 5)
            {
                var numbers = StringUtilities.ReturnNumbersInString(metarWord);

                if (numbers.Length >= 3)
                {
                    if (addDecimal)
                    {
                        numbers = numbers.Insert(2, ".");
                    }
                    return numbers;
                }
                
            }
        }

        return string.Empty;
    }
    #endregion

    #region LLM response output parsing

    public static TextSpeakPhrase ParseLLMResponse(string input, bool speaksTree, Phraseology region, CommonData commonData)
    {
        string parsedInput = input;
        string speakString = input;

        List<string> exclusions = new List<string>();
        var allCallsigns = commonData.ActiveAircraftRuntimeSet.Items.Select(x => x.AircraftData.CallsignText).ToList();
        allCallsigns.Add(StringUtilities.ReturnNumbersInString(commonData.PlayerData.playerAircraft.AircraftData.CallsignText));
        exclusions.AddRange(allCallsigns);

        string digitWord = @"(?:zero|one|two|three|four|five|six|seven|eight|niner|nine|point|decimal)";

        // --- FLIGHT LEVEL ---
        Regex flRegex = new Regex(
            @"\bflight level\s+" +
            $"({digitWord})\\s+({digitWord})\\s+({digitWord})" +
            @"\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        parsedInput = flRegex.Replace(parsedInput, match =>
        {
            string numStr = ReplaceWordWithNumber(match.Groups[1].Value)
                          + ReplaceWordWithNumber(match.Groups[2].Value)
                          + ReplaceWordWithNumber(match.Groups[3].Value);

            exclusions.Add(numStr);
            return "FL" + numStr;
        });

        // --- QNH ---
        Regex qnhRegex = new Regex(
            @"QNH\s*(?:is\s*)?" +
            $"({digitWord})\\s+({digitWord})\\s+({digitWord})\\s+({digitWord})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        parsedInput = qnhRegex.Replace(parsedInput, match =>
        {
            string rep = region == Phraseology.FAA ? "." : string.Empty;

            string p1 = ReplaceWordWithNumber(match.Groups[1].Value);
            string p2 = ReplaceWordWithNumber(match.Groups[2].Value);
            string p3 = ReplaceWordWithNumber(match.Groups[3].Value);
            string p4 = ReplaceWordWithNumber(match.Groups[4].Value);

            string combined = p1 + p2 + p3 + p4;
            exclusions.Add(combined);

            string decimalNum = p1 + p2 + rep + p3 + p4;
            return "QNH " + decimalNum;
        });

        // --- Altimeter ---
        Regex altimeterRegex = new Regex(
            @"Altimeter\s*(?:is\s*)?" +
            $"({digitWord})\\s+({digitWord})\\s+({digitWord})\\s+({digitWord})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        parsedInput = altimeterRegex.Replace(parsedInput, match =>
        {
            string rep = region == Phraseology.FAA ? "." : string.Empty;

            string p1 = ReplaceWordWithNumber(match.Groups[1].Value);
            string p2 = ReplaceWordWithNumber(match.Groups[2].Value);
            string p3 = ReplaceWordWithNumber(match.Groups[3].Value);
            string p4 = ReplaceWordWithNumber(match.Groups[4].Value);

            string combined = p1 + p2 + p3 + p4;
            exclusions.Add(combined);

            string decimalNum = p1 + p2 + rep + p3 + p4;
            return "Altimeter " + decimalNum;
        });

        // --- Time ---
        Regex timeRegex = new Regex(
            $@"\b({digitWord})\s+({digitWord})\s+({digitWord})\s+({digitWord})\s+(Zulu|Local)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        parsedInput = timeRegex.Replace(parsedInput, match =>
        {
            string timeStr = ReplaceWordWithNumber(match.Groups[1].Value)
                           + ReplaceWordWithNumber(match.Groups[2].Value)
                           + ReplaceWordWithNumber(match.Groups[3].Value)
                           + ReplaceWordWithNumber(match.Groups[4].Value);

            string tz = match.Groups[5].Value;
            exclusions.Add(timeStr);

            return timeStr + " " + tz;
        });

        // --- Squawk ---
        Regex squawkRegex = new Regex(
            @"Squawk\s*(?:is\s*)?" +
            $"({digitWord})\\s+({digitWord})\\s+({digitWord})\\s+({digitWord})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        parsedInput = squawkRegex.Replace(parsedInput, match =>
        {
            // Combine the four digits, e.g. "four two three one" -> "4231"
            string combined = ReplaceWordWithNumber(match.Groups[1].Value)
                            + ReplaceWordWithNumber(match.Groups[2].Value)
                            + ReplaceWordWithNumber(match.Groups[3].Value)
                            + ReplaceWordWithNumber(match.Groups[4].Value);

            exclusions.Add(combined);

            // Return, e.g., "Squawk 5506", "Squawk 4231"
            return "Squawk " + combined;
        });

        parsedInput = parsedInput.Replace("-", (" "));
        parsedInput = parsedInput.Replace(" decimal ", ".", StringComparison.OrdinalIgnoreCase);
        parsedInput = parsedInput.Replace(" point ", ".", StringComparison.OrdinalIgnoreCase);
        parsedInput = WordConverter.ConvertRunwayFullToShorthand(parsedInput);
        parsedInput = WordConverter.ConvertPhoneticToLettersExcludingCallSigns(parsedInput, false, allCallsigns);

        if (commonData.PlayerData.playerAircraft?.FlightPlan != null)
        {
            FlightPlan flightPlan = commonData.PlayerData.playerAircraft.FlightPlan;

            string[] flightPlanEntries = new string[] {
                flightPlan.plannedSid,
                flightPlan.plannedSidX,
                flightPlan.plannedStar,
                flightPlan.plannedStarX,
                flightPlan.approachName.text,
                flightPlan.plannedApproachX
            };

            foreach (var entry in flightPlanEntries)
            {
                if (!string.IsNullOrEmpty(entry) && Regex.IsMatch(speakString, $@"\b{Regex.Escape(entry)}\b", RegexOptions.IgnoreCase))
                {
                    string speakPhrase = StringUtilities.ParseProcedureName(entry, commonData).speak;
                    speakString = speakString.Replace(entry, speakPhrase, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        speakString = WordConverter.ConvertAirframeTypeToSpoken(speakString);
        speakString = WordConverter.ConvertCallsignTextToSpoken(speakString, commonData);
        speakString = WordConverter.ConvertRunwayShorthandToFull(speakString);
        speakString = WordConverter.ConvertFullStringNouns(speakString, commonData);
        speakString = NumberInputToWordsForFeet(speakString);
        speakString = NumberInputToWordsForOClock(speakString);
        speakString = WordConverter.ConvertOutputStringNumberDecimals(speakString, region);
        speakString = WordConverter.ConvertAbbreviationsToPhonetic(speakString);
        speakString = WordConverter.ConvertAirportIcaoToSpoken(speakString, commonData);

        speakString = speakString.Replace("  ", " ");

        EventLogger.Log("ParseResponse: input: " + input + "\n text: " + parsedInput + "\n speak: " + speakString, true);

        return new TextSpeakPhrase(parsedInput, speakString);
    }

    public static (string, string, string, string) GetWindFromMetar(string metarChunk, int magneticDeclination, CommonData commonData, Phraseology region = Phraseology.FAA)
    {
        string windDirection = "000";
        string windSpeed = "000";
        string gustSpeed = "000";

        bool isFAA = region == Phraseology.FAA;
        bool isMetric = metarChunk.EndsWith("MPS");

        string surfaceWindOrWind = isFAA ? "wind" : "surface wind";
        string windSpeedType = isMetric ? "meters per second" : "knots";

        StringBuilder returnSb = new StringBuilder();

        // --- Handle "Wind Variable" / "Light and Variable" ---
        string lastTwo = StringUtilities.ReturnNumbersInString(metarChunk);
        if (metarChunk.Contains("VRB"))
        {
            string computedSpeed = string.IsNullOrEmpty(lastTwo)
                ? ""
                : lastTwo.TrimStart('0');

            if (!string.IsNullOrEmpty(computedSpeed))
            {
                if (isFAA)
                {
                    returnSb.Append($"{surfaceWindOrWind} variable at {computedSpeed}");
                }
                else
                {
                    returnSb.Append($"{surfaceWindOrWind} variable, {computedSpeed} {windSpeedType}");
                }
                windSpeed = computedSpeed;
            }
            else
            {
                returnSb.Append($"{surfaceWindOrWind} variable");
                windSpeed = "variable";
            }
        }
        else
        {
            if (string.IsNullOrEmpty(lastTwo))
            {
                returnSb.Append($"{surfaceWindOrWind} variable");
                windSpeed = "variable";
            }
            else
            {
                string metarString = "00";
                string directionString = "000";

                if (lastTwo.Length >= 5)
                {
                    string dirStr = string.IsNullOrEmpty(commonData.DebugData.WindDirection)
                        ? lastTwo.Substring(0, 3)
                        : commonData.DebugData.WindDirection;
                    metarString = string.IsNullOrEmpty(commonData.DebugData.WindSpeed)
                        ? lastTwo.Substring(3, 2)
                        : commonData.DebugData.WindSpeed;

                    int dirInInt = int.Parse(dirStr);
                    var adjustedDir = PositionUtilities.AdjustHeadingWithDeclination(dirInInt, magneticDeclination);

                    int rounded = ExtensionMethods.RoundToNearestTen(UnityEngine.Mathf.RoundToInt(adjustedDir));
                    directionString = rounded.ToString("D3");

                    metarString = metarString.TrimStart('0');
                }

                if (lastTwo == "00000" || metarString.Contains("00"))
                {
                    returnSb.Append($"{surfaceWindOrWind} calm");
                    windSpeed = "calm";
                }
                else
                {
                    if (isFAA)
                    {
                        returnSb.Append($"{surfaceWindOrWind} {directionString} at {metarString}");
                    }
                    else
                    {
                        returnSb.Append($"{surfaceWindOrWind} {directionString} degrees, {metarString} {windSpeedType}");
                    }

                    if (metarChunk.Contains("G"))
                    {
                        var gustBuilder = new StringBuilder();
                        for (int i = metarChunk.IndexOf('G'); i < metarChunk.Length; i++)
                        {
                            if (char.IsDigit(metarChunk[i]))
                            {
                                gustBuilder.Append(metarChunk[i]);
                            }
                        }

                        if (isFAA)
                        {
                            returnSb.Append($", gusts {gustBuilder}");
                        }
                        else
                        {
                            returnSb.Append($", gusting {gustBuilder} {windSpeedType}");
                        }
                        gustSpeed = gustBuilder.ToString();
                    }
                }

                windDirection = directionString;
                windSpeed = metarString;
            }
        }

        return (returnSb.ToString(), windDirection, windSpeed, gustSpeed);
    }

    public static (string, string) ReturnOperativeAltitude(List<string> words, string callsignNumber)
    {
        if (words.Count == 0)
        {
            return (string.Empty, string.Empty);
        }

        StringBuilder parsedInput = new StringBuilder();
        string altString = string.Empty;
        string rReturnString = string.Empty;
        foreach (var word in words)
        {
            var wordFormat = word;
            if (wordFormat.Equals("1") || wordFormat.Equals("2") || wordFormat.Equals("3") ||
                wordFormat.Equals("4") || wordFormat.Equals("5") || wordFormat.Equals("6") ||
                wordFormat.Equals("7") || wordFormat.Equals("8") || wordFormat.Equals("9"))
            {
                continue;
            }

            if (wordFormat.Contains("FL", StringComparison.OrdinalIgnoreCase) && StringUtilities.ReturnHasNumbersInString(word))
            {
                wordFormat = wordFormat.Replace("FL", "Flight Level ", StringComparison.OrdinalIgnoreCase);
            }

            parsedInput.Append(wordFormat);
            parsedInput.Append(" ");

            rReturnString = parsedInput.ToString();

            if (string.IsNullOrEmpty(rReturnString))
            {
                return (string.Empty, string.Empty);
            }

            rReturnString = rReturnString.Replace(",", string.Empty, StringComparison.OrdinalIgnoreCase);

            rReturnString = rReturnString.Replace("climb 2 ", "climb to", StringComparison.OrdinalIgnoreCase);
            rReturnString = rReturnString.Replace("descend 2 ", "descend to", StringComparison.OrdinalIgnoreCase);
            rReturnString = rReturnString.Replace("descent 2 ", "descent to", StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(callsignNumber))
            {
                rReturnString = rReturnString.Replace(" " + callsignNumber + " ", string.Empty);
            }

            rReturnString = StringUtilities.RemoveCommaAnomalies(rReturnString);

            altString = PhoneticMatcher.FindAltitude(rReturnString);
        }

        return (altString, rReturnString);
    }

    /// <summary>
    /// Capitalizes any letter that immediately follows
    /// sentence-ending punctuation (! ? .)
    /// </summary>
    /// <param name="s">Your transcription string</param>
    /// <returns>Sentences with capitals after each !?. 
    ///          (ignores any existing capitals afterwards)</returns>
    public static string CapitalizeFirstInSentence(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;

        bool capitalizeNext = true; // start-of-string
        var sb = new StringBuilder(s.Length);

        for (int i = 0; i < s.Length; i++)
        {
            if (capitalizeNext && char.IsLetter(s[i]))
            {
                sb.Append(char.ToUpper(s[i]));
                capitalizeNext = false;
            }
            else
            {
                sb.Append(s[i]);
            }

            // mark the next character for capitalization
            if (s[i] == '!' || s[i] == '?' || s[i] == '.')
                capitalizeNext = true;
        }

        return sb.ToString();
    }

    public static string CapitalizeFirstInString(string s)
    {
        StringBuilder sb = new StringBuilder();

        for (int i = 0; i < s.Length; i++)
        {
            if (i == 0)
            {
                sb.Append(char.ToUpper(s[i]));
            }
            else
            {
                sb.Append(char.ToLower(s[i]));
            }
        }

        return sb.ToString();
    }

    public static string CapitalizeFirstLetterInAllWords(string s)
    {
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower());
    }

    /// <summary>
    /// Lowercases words made of two or more capital letters.
    /// Single capital letters are left as they are.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string RemoveCapitalsUnlessIsolated(string input)
    {
        string resultString = Regex.Replace(input, @"\b[A-Z]{2,}\b|(?<!\b)[A-Z]", match =>
        {
            return match.Value.Length == 1 ? match.Value : match.Value.ToLower();
        });

        return resultString;
    }

    public static int GetDamerauLevenshteinDistance(string s, string t)
    {
        if (string.Equals(s, t)) return 0;
        if (string.IsNullOrEmpty(s)) return 100;
        if (string.IsNullOrEmpty(t)) return 100;

        int lenS = s.Length;
        int lenT = t.Length;

        if (lenS == 0) return lenT;
        if (lenT == 0) return lenS;

        int[] v0 = new int[lenS + 1];
        int[] v1 = new int[lenS + 1];

        for (int i = 0; i <= lenS; i++)
            v0[i] = i;

        for (int j = 1; j <= lenT; j++)
        {
            char currentChar = t[j - 1];
            v1[0] = j;
            int i = 1;
            for (; i <= lenS; i++)
            {
                int cost = (s[i - 1] == currentChar) ? 0 : 1;
                v1[i] = Mathf.Min(Mathf.Min(v1[i - 1] + 1, v0[i] + 1), v0[i - 1] + cost);
            }

            var temp = v0;
            v0 = v1;
            v1 = temp;
        }

        return v0[lenS];
    }

    public static string RemoveSpacesBeforeNumbers(string input)
    {
        string pattern = @" \d";
        return Regex.Replace(input, pattern, m => m.Value.TrimStart());
    }

    public static string TrimFrequency(string frequencyIn)
    {
        if (string.IsNullOrEmpty(frequencyIn))
        {
            return string.Empty;
        }

        // Frequencies are written with a decimal point whatever the system's culture; invalid
        // input throws.
        return float.Parse(frequencyIn, System.Globalization.CultureInfo.InvariantCulture).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static (AirportATIS, LLMFormattedMetar) ParseMetarToAtis(string metar, int cycle, string atisTime, List<int> notices, Airport airport, PhoneticAlphabet alphabet, CommonData commonData)
    {
        LLMFormattedMetar llmMetarData = new LLMFormattedMetar();

        var metarWords = ReturnWordsInStringAsList(metar);

        StringBuilder resultString = new StringBuilder();
        StringBuilder resultTextString = new StringBuilder();
        string atisResult = string.Empty;
        var alphaContainer = alphabet.Alphabet.ElementAt(cycle);
        string weatherCode = alphaContainer.Value;
        string airportName = WordConverter.ParseAirportName(airport.name);

        resultTextString.Append($"{airport.icaoId} ATIS {airport.atisInformationLetter}");
        resultTextString.Append(" ");

        resultString.Append($"{airportName} Airport information {weatherCode}..");
        resultString.Append(" ");

        string timeString = ReturnNumbersInString(atisTime);
        resultTextString.Append($"{timeString}Z");
        resultTextString.Append(" ");

        resultString.Append($"{timeString} zulu..");
        resultString.Append(" ");

        llmMetarData.weatherTime = timeString;

        List<CeilingByAlt> possibleCeilings = new List<CeilingByAlt>();

        foreach (var word in metarWords)
        {
            if (word.Contains("OVC"))
            {
                if (ReturnHasNumbersInString(word))
                {
                    var ceilingNumber = int.Parse(ReturnNumbersInString(word)) * 100;
                    var ceilingString = NumberToWords(ceilingNumber);
                    possibleCeilings.Add(new CeilingByAlt { chunkKey = word, altitude = ceilingNumber });
                }
            }
            else if (word.Contains("BKN"))
            {
                if (ReturnHasNumbersInString(word))
                {
                    var ceilingNumber = int.Parse(ReturnNumbersInString(word)) * 100;
                    var ceilingString = NumberToWords(ceilingNumber);
                    possibleCeilings.Add(new CeilingByAlt { chunkKey = word, altitude = ceilingNumber });
                }
            }
        }

        string ceilingChunkToUse = string.Empty;
        if (possibleCeilings.Count > 0)
        {
            possibleCeilings.Sort((x, y) => x.altitude.CompareTo(y.altitude));
            ceilingChunkToUse = possibleCeilings[0].chunkKey;
        }

        bool altitudeIsMeters = airport.usesMetricAltitude ? commonData.VersionMaster.BuildVersion.EnableMetricAltitude : false;

        for (int i = 0; i < metarWords.Count; i++)
        {
            string chunk = metarWords[i];

            if (chunk.Equals(airport.icaoId) || chunk.Equals("METAR") || chunk.Equals("SPECI") ||
                chunk.Equals("COR") || chunk.Equals("AMD") || chunk.Equals("NOSIG") ||
                chunk.Equals("AUTO") || chunk.Equals("NIL"))
            {
                continue;
            }
            if (chunk.Contains("RMK"))
            {
                break;
            }
            if (chunk.StartsWith("R"))
            {
                if (chunk.Contains("/"))
                {
                    if (chunk.Length > 5)
                    {
                        continue;
                    }
                }
            }
            if (chunk.EndsWith("KT") || chunk.EndsWith("MPS"))
            {
                if (airport.icaoId != chunk)
                {
                    var winds = GetWindFromMetar(chunk, airport.magneticDeclination, commonData, airport.region);

                    string windReadback = winds.Item1;
                    string windDirection = winds.Item2;
                    string windSpeed = winds.Item3;
                    string windGusts = winds.Item4;

                    string windSpeedType = chunk.EndsWith("MPS") ? "MPS" : "KT";

                    if (windReadback.Contains("calm"))
                    {
                        resultTextString.Append("WIND CALM ");
                    }
                    else if (windReadback.Contains("variable"))
                    {
                        if (windSpeed != "variable" && windSpeed != "000")
                        {
                            resultTextString.Append($"VRB{windSpeed.PadLeft(2, '0')}{windSpeedType}" + " ");
                        }
                        else
                        {
                            resultTextString.Append("VRB ");
                        }
                    }
                    else
                    {
                        if (windGusts != "000")
                        {
                            resultTextString.Append($"{windDirection.PadLeft(3, '0')}" +
                                $"{windSpeed.PadLeft(2, '0')}" +
                                $"G{windGusts.PadLeft(2, '0')}" +
                                $"{windSpeedType} ");
                        }
                        else
                        {
                            resultTextString.Append($"{windDirection.PadLeft(3, '0')}" +
                                $"{windSpeed.PadLeft(2, '0')}" +
                                $"{windSpeedType}" + " ");
                        }
                    }

                    windReadback = windReadback.Replace("Wind", "Weend");

                    if (i + 1 < metarWords.Count)
                    {
                        var nextWord = metarWords[i + 1];

                        if (nextWord.Length == 7 && nextWord.IndexOf('V') == 3 && !nextWord.Contains("VRB"))
                        {
                            var potentialWindDir = nextWord.Split('V');

                            if (potentialWindDir.Length == 2 && int.TryParse(potentialWindDir[0], out int varyingStart) && int.TryParse(potentialWindDir[1], out int varyingEnd))
                            {
                                var adjustedVaryingStart = ExtensionMethods.RoundToNearestTen(UnityEngine.Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(varyingStart, airport.magneticDeclination)));
                                var adjustedVaryingEnd = ExtensionMethods.RoundToNearestTen(UnityEngine.Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(varyingEnd, airport.magneticDeclination)));

                                var adjustedStringStart = adjustedVaryingStart.ToString("D3");
                                var adjustedStringEnd = adjustedVaryingEnd.ToString("D3");

                                resultTextString.Append($"{adjustedStringStart}V{adjustedStringEnd}" + " ");

                                if (airport.region == Phraseology.FAA)
                                {
                                    windReadback += ", variable between " + adjustedStringStart + " and " + adjustedStringEnd;
                                }
                                else
                                {
                                    windReadback += ", variable between " + adjustedStringStart + " degrees and " + adjustedStringEnd + " degrees";
                                }

                                i += 1;
                            }
                        }
                    }

                    windReadback += ". ";
                    resultString.Append(windReadback);

                    llmMetarData.windDirectionDegrees = windDirection;
                    llmMetarData.windSpeed = windSpeed;
                }
                continue;
            }
            if (chunk.EndsWith("SM"))
            {
                string visibilityStatuteMiles;

                if (chunk.Contains("1/4"))
                {
                    visibilityStatuteMiles = "one quarter";
                }
                else if (chunk.Contains("1/2"))
                {
                    visibilityStatuteMiles = "half";
                }
                else if (chunk.Contains("3/4"))
                {
                    visibilityStatuteMiles = "three quarter";
                }
                else
                {
                    visibilityStatuteMiles = StringUtilities.ReturnNumbersInString(chunk);
                }

                resultTextString.Append($"{visibilityStatuteMiles}SM ");
                resultString.Append($"Visibility {visibilityStatuteMiles}..");
                resultString.Append(" ");

                llmMetarData.visibilitySM = visibilityStatuteMiles;

                continue;
            }
            if (chunk.EndsWith("9999"))
            {
                resultTextString.Append("9999 ");
                resultString.Append("Visibility one zero kilometers or more..");
                resultString.Append(" ");
                llmMetarData.visibilitySM = "10+";
                continue;
            }

            // Four-digit visibility in meters, such as 0800 or 4000
            if (
                chunk.Length == 4 &&
                ReturnNumbersInString(chunk).Length == 4 &&
                !chunk.EndsWith("Z") &&
                !chunk.StartsWith("Q") &&
                !chunk.StartsWith("A") &&
                int.TryParse(chunk, out int val) && val < 9999
                )
            {
                var visibilityString = val >= 5000
                    ? "Visibility " + NumberToWords((int)(val / 1e3)) + " kilometers.."
                    : "Visibility " + NumberToWords(val) + " meters..";

                resultTextString.Append($"{chunk} ");
                resultString.Append(visibilityString);
                resultString.Append(" ");

                continue;
            }

            // Weather
            if (chunk.Contains("TS") || chunk.Contains("BR") || chunk.Contains("RA") ||
                chunk.Contains("SN") || chunk.Contains("HZ") || chunk.Contains("FG") ||
                chunk.Contains("DZ") || chunk.Contains("GR") || chunk.Contains("SQ") ||
                chunk.Contains("SS") || chunk.Contains("DS") || chunk.Contains("PL") ||
                chunk.Contains("PE") || chunk.Contains("IC") || chunk.Contains("SG") ||
                chunk.Contains("FC") || chunk.Contains("GS") || chunk.Contains("SH") && chunk.Length > 2)
            {
                string weatherFinal = string.Empty;
                string intensity = string.Empty;
                string proximity = string.Empty;

                if (chunk.Contains("-"))
                {
                    intensity = "Light ";
                }

                if (chunk.Contains("+"))
                {
                    intensity = "Heavy ";
                }

                if (chunk.Contains("MI"))
                {
                    proximity = "shallow ";
                }
                else if (chunk.Contains("BC"))
                {
                    proximity = "patches of ";
                }
                else if (chunk.Contains("PR"))
                {
                    proximity = "partial ";
                }
                else if (chunk.Contains("FZ"))
                {
                    proximity = "freezing ";
                }
                else if (chunk.Contains("BL"))
                {
                    proximity = "blowing ";
                }
                else if (chunk.Contains("DR"))
                {
                    proximity = "drifting ";
                }

                string showers = chunk.Contains("SH") && !chunk.Contains("DS") ? " showers" : "";

                if (chunk.Contains("TS"))
                {
                    if (chunk.Contains("RA"))
                    {
                        weatherFinal = $"{intensity}thunderstorms, rain..";
                    }
                    else if (chunk.Contains("SN"))
                    {
                        weatherFinal = $"{intensity}thunderstorms, snow..";
                    }
                    else if (chunk.Contains("GR"))
                    {
                        weatherFinal = $"{intensity}thunderstorms, hail..";
                    }
                    else
                    {
                        weatherFinal = $"{intensity}thunderstorms..";
                    }
                }
                else if (chunk.Contains("FG"))
                {
                    weatherFinal = $"{intensity}{proximity}fog..";
                }
                else if (chunk.Contains("BR"))
                {
                    weatherFinal = $"{intensity}mist..";
                }
                else if (chunk.Contains("RA"))
                {
                    weatherFinal = $"{intensity}{proximity}rain{showers}..";
                }
                else if (chunk.Contains("SN"))
                {
                    weatherFinal = $"{intensity}{proximity}snow{showers}..";
                }
                else if (chunk.Contains("DZ"))
                {
                    weatherFinal = $"{intensity}{proximity}drizzle..";
                }
                else if (chunk.Contains("HZ"))
                {
                    weatherFinal = $"{intensity}haze..";
                }
                else if (chunk.Contains("GR"))
                {
                    weatherFinal = $"{intensity}hail..";
                }
                else if (chunk.Contains("SQ"))
                {
                    weatherFinal = $"{intensity}squall..";
                }
                else if (chunk.Contains("SS"))
                {
                    weatherFinal = $"{intensity}sandstorm..";
                }
                else if (chunk.Contains("DS"))
                {
                    weatherFinal = $"{intensity}dust storm..";
                }
                else if (chunk.Contains("PL") || chunk.Contains("PE"))
                {
                    weatherFinal = $"{intensity}ice pellets..";
                }
                else if (chunk.Contains("IC"))
                {
                    weatherFinal = $"{intensity}ice crystals..";
                }
                else if (chunk.Contains("SG"))
                {
                    weatherFinal = $"{intensity}snow grains..";
                }
                else if (chunk.Contains("FC"))
                {
                    weatherFinal = $"{intensity}funnel cloud..";
                }
                else if (chunk.Contains("GS"))
                {
                    weatherFinal = $"{intensity}small hail{showers}..";
                }

                if (!string.IsNullOrEmpty(weatherFinal))
                {
                    weatherFinal = char.ToUpper(weatherFinal[0]) + weatherFinal.Substring(1);
                    resultTextString.Append(chunk.ToUpper());
                    resultTextString.Append(" ");
                    resultString.Append(weatherFinal);
                    resultString.Append(" ");
                }

                continue;
            }
            if (chunk.Contains("CAVOK"))
            {
                resultTextString.Append("CAVOK");
                resultTextString.Append(" ");
                resultString.Append("Ceiling and visibility OK..");
                resultString.Append(" ");
                continue;
            }
            if (chunk.Contains("NCD"))
            {
                resultTextString.Append("NCD");
                resultTextString.Append(" ");
                resultString.Append("No clouds detected..");
                resultString.Append(" ");
                continue;
            }
            if (chunk.Contains("CLR") || chunk.Contains("SKC"))
            {
                resultTextString.Append("CLR");
                resultTextString.Append(" ");
                resultString.Append("Sky condition clear..");
                resultString.Append(" ");
                continue;
            }
            if (chunk.Contains("NSC"))
            {
                resultTextString.Append("NSC");
                resultTextString.Append(" ");
                resultString.Append("No significant cloud..");
                resultString.Append(" ");
                continue;
            }
            if (chunk.StartsWith("VV"))
            {
                if(ReturnHasNumbersInString(chunk))
                {
                    var verticalVisibility = int.Parse(StringUtilities.ReturnNumbersInString(chunk)) * 100;
                    resultTextString.Append(chunk.ToUpper() + " ");
                    if (altitudeIsMeters)
                    {
                        var visibilityWords = NumberToWords(FeetToDisplayMeters(verticalVisibility));
                        resultString.Append("Vertical visibility " + visibilityWords + " meters..");
                    }
                    else
                    {
                        var visibilityWords = NumberToWords(verticalVisibility);
                        resultString.Append("Vertical visibility " + visibilityWords + "..");
                    }

                    resultString.Append(" ");
                }

                continue;
            }
            
            if (chunk.Contains("FEW"))
            {
                if (StringUtilities.ReturnHasNumbersInString(chunk))
                {
                    var ceilingNumber = int.Parse(StringUtilities.ReturnNumbersInString(chunk)) * 100;
                    var ceilingString = NumberToWords(ceilingNumber);
                    resultTextString.Append("FEW" + StringUtilities.ReturnNumbersInString(chunk));
                    resultTextString.Append(" ");

                    if (airport.region == Phraseology.FAA)
                    {
                        resultString.Append("Few clouds at " + ceilingString + "..");
                    }
                    else
                    {
                        if(altitudeIsMeters)
                        {
                            var metricCeilingString = NumberToWords(FeetToDisplayMeters(ceilingNumber));
                            resultString.Append("Few clouds " + metricCeilingString + " meters..");
                        }
                        else
                        {
                            resultString.Append("Few clouds " + ceilingString + " feet..");
                        }
                    }

                    resultString.Append(" ");
                }
            }
            else if (chunk.Contains("SCT"))
            {
                if (StringUtilities.ReturnHasNumbersInString(chunk))
                {
                    var ceilingNumber = int.Parse(StringUtilities.ReturnNumbersInString(chunk)) * 100;
                    var ceilingString = NumberToWords(ceilingNumber);
                    resultTextString.Append("SCT" + StringUtilities.ReturnNumbersInString(chunk));
                    resultTextString.Append(" ");

                    if (airport.region == Phraseology.FAA)
                    {
                        resultString.Append("Scattered at " + ceilingString + "..");
                    }
                    else
                    {
                        if(altitudeIsMeters)
                        {
                            var metricCeilingString = NumberToWords(FeetToDisplayMeters(ceilingNumber));
                            resultString.Append("Scattered " + metricCeilingString + " meters..");
                        }
                        else
                        {
                            resultString.Append("Scattered " + ceilingString + " feet..");
                        }
                    }

                    resultString.Append(" ");
                }
            }
            else if (chunk.Contains("OVC"))
            {
                if (StringUtilities.ReturnHasNumbersInString(chunk))
                {
                    bool ceiling = !string.IsNullOrEmpty(ceilingChunkToUse) && ceilingChunkToUse == chunk;

                    var ceilingNumber = int.Parse(StringUtilities.ReturnNumbersInString(chunk)) * 100;
                    resultTextString.Append("OVC" + StringUtilities.ReturnNumbersInString(chunk));
                    resultTextString.Append(" ");

                    if (airport.region == Phraseology.FAA)
                    {
                        var ceilingString = NumberToWords(ceilingNumber);
                        if (ceiling)
                        {
                            resultString.Append("Ceiling " + ceilingString + " overcast..");
                        }
                        else
                        {
                            resultString.Append($"{ceilingNumber} overcast..");
                        }
                    }
                    else
                    {
                        if(altitudeIsMeters)
                        {
                            var metricCeilingString = NumberToWords(FeetToDisplayMeters(ceilingNumber));
                            resultString.Append("Overcast " + metricCeilingString + " meters..");
                        }
                        else
                        {
                            var ceilingString = NumberToWords(ceilingNumber);
                            resultString.Append("Overcast " + ceilingString + " feet..");
                        }
                    }


                    resultString.Append(" ");
                }
            }
            else if (chunk.Contains("BKN"))
            {
                if (StringUtilities.ReturnHasNumbersInString(chunk))
                {
                    bool ceiling = !string.IsNullOrEmpty(ceilingChunkToUse) && ceilingChunkToUse == chunk;

                    var brokenCeil = int.Parse(StringUtilities.ReturnNumbersInString(chunk)) * 100;
                    resultTextString.Append("BKN" + StringUtilities.ReturnNumbersInString(chunk));
                    resultTextString.Append(" ");

                    if (airport.region == Phraseology.FAA)
                    {
                        var brokenCeilString = NumberToWords(brokenCeil);
                        if (ceiling)
                        {
                            resultString.Append("Ceiling " + brokenCeilString + " broken..");
                        }
                        else
                        {
                            resultString.Append($"{brokenCeil} broken..");
                        }
                    }
                    else
                    {
                        if(altitudeIsMeters)
                        {
                            var metricCeilingString = NumberToWords(FeetToDisplayMeters(brokenCeil));
                            resultString.Append("Broken " + metricCeilingString + " meters..");
                        }
                        else
                        {
                            var brokenCeilString = StringUtilities.NumberToWords(brokenCeil);
                            resultString.Append("Broken " + brokenCeilString + " feet..");
                        }
                    }


                    resultString.Append(" ");
                }
            }

            // Skip miles check
            else if (!chunk.EndsWith("SM"))
            {
                if (chunk.Contains("/"))
                {
                    if (!chunk.Contains("//"))
                    {
                        if (!chunk.Contains("///"))
                        {
                            if (chunk.Length <= 7)
                            {
                                var exp = chunk.Split('/');

                                string dewpt = "0";
                                string temp = "0";

                                if (exp.Length == 2)
                                {
                                    (temp, dewpt) = (ReturnNumbersInString(exp[0]), ReturnNumbersInString(exp[1]));
                                }

                                if (chunk.Contains("M"))
                                {
                                    if (chunk.Count(t => t == 'M') == 1)
                                    {
                                        if (chunk.IndexOf("M") == 0)
                                        {
                                            temp = "minus " + temp;
                                        }
                                        else
                                        {
                                            dewpt = "minus " + dewpt;
                                        }
                                    }
                                    else
                                    {
                                        temp = "minus " + temp;
                                        dewpt = "minus " + dewpt;
                                    }
                                }

                                temp ??= "";
                                dewpt ??= "";

                                resultTextString.Append($"{temp.Replace("minus ", "-")}/{dewpt.Replace("minus ", "-")}");

                                resultTextString.Append(" ");

                                if (airport.region == Phraseology.FAA)
                                {
                                    resultString.Append($"Temperature {temp}.. Dewpoint {dewpt}..");
                                }
                                else
                                {
                                    resultString.Append($"Temperature {temp} degrees.. Dewpoint {dewpt} degrees..");
                                }

                                resultString.Append(" ");

                                llmMetarData.temperature = temp;
                                continue;
                            }
                        }
                    }
                }
            }

            if (chunk.StartsWith("A") && chunk != "AUTO" && chunk.Length == 5)
            {
                var wordWithoutFirstCharacter = chunk.Substring(1);
                if (!float.TryParse(wordWithoutFirstCharacter, out var qnhFullTest))
                {
                    wordWithoutFirstCharacter = "29.92";
                    qnhFullTest = 2992f;
                }

                resultTextString.Append(wordWithoutFirstCharacter ?? "");
                resultTextString.Append(" ");
                resultString.Append("Altimeter " + wordWithoutFirstCharacter + "..");
                resultString.Append(" ");
                llmMetarData.QNH = wordWithoutFirstCharacter;

                // Converts hundredths of inches of mercury to hectopascals. 2992 / 100 × 33.8639
                // gives about 1013.21.
                var inHgConv = qnhFullTest / 100f * 33.8639f;
                llmMetarData.altimeterConverted = inHgConv.ToString("F2");
                continue;
            }

            if (chunk.StartsWith("Q") && chunk.Length == 5)
            {
                atisResult = chunk.Substring(1);

                if (!float.TryParse(atisResult, out var qnhFullTest))
                {
                    atisResult = "1013";
                    qnhFullTest = 1013;
                }

                resultTextString.Append("Q" + atisResult);
                resultTextString.Append(" ");
                resultString.Append("QNH " + atisResult + "..");
                resultString.Append(" ");
                llmMetarData.QNH = atisResult;

                var inHgConv = qnhFullTest * 0.02953f;
                llmMetarData.altimeterConverted = inHgConv.ToString("F2");

                continue;
            }
        }

        if (metar.Contains("isVFR"))
        {
            resultTextString.Append("VFR");
            resultTextString.Append(" ");
            resultString.Append("VFR conditions..");
            resultString.Append(" ");
        }

        List<string> landingRunwayLocal = new List<string>();
        List<string> landingRunwayLocalGASame = new List<string>();

        List<string> landingRunwayArrivals = new List<string>();
        List<string> landingRunwayArrivalsGA = new List<string>();

        string[] gaRestrictions = new string[] { "light_prop", "light_turboprop" };

        foreach (RunwayDetails rd in airport.runways)
        {
            var runwayIdent = rd.runwayIdentifier;

            if (rd.isActiveDeparture)
            {
                var departureAcTypeRestrictions = rd.isActiveDepartureTypeContraints;
                if (departureAcTypeRestrictions != null && departureAcTypeRestrictions.Count > 0 && departureAcTypeRestrictions.SequenceEqual(gaRestrictions))
                {
                    landingRunwayLocalGASame.Add(runwayIdent);
                }
                else
                {
                    landingRunwayLocal.Add(runwayIdent);
                }
            }

            if (rd.isActiveArrival)
            {
                var arrivalAcTypeRestrictions = rd.isActiveArrivalTypeContraints;
                if (arrivalAcTypeRestrictions != null && arrivalAcTypeRestrictions.Count > 0 && arrivalAcTypeRestrictions.SequenceEqual(gaRestrictions))
                {
                    landingRunwayArrivalsGA.Add(runwayIdent);
                }
                else
                {
                    landingRunwayArrivals.Add(runwayIdent);
                }
            }
        }

        if (landingRunwayLocal.Count > 0 && landingRunwayArrivals.Count > 0 && landingRunwayLocal.SequenceEqual(landingRunwayArrivals))
        {
            var landingString = landingRunwayLocal.Count > 1 ? "s" : "";
            resultTextString.Append("RWY ");
            resultString.Append($"Landing and departing runway{landingString} ");

            var lastLocalRunway = landingRunwayLocal.Last();
            foreach (var landingRunway in landingRunwayLocal)
            {
                resultTextString.Append(StringUtilities.ParseSpokenRunway(landingRunway) + " ");
                resultString.Append(StringUtilities.ParseSpokenRunway(landingRunway, true));

                if (landingRunway == lastLocalRunway)
                {
                    resultString.Append("..");
                }
                else
                {
                    resultString.Append(", ");
                }
            }

            resultTextString.Append("IN USE ");
            resultString.Append(" ");
        }
        else
        {
            if (landingRunwayArrivals.Count > 0)
            {

                var landingString = landingRunwayArrivals.Count > 1 ? "s" : "";
                resultTextString.Append($"ARR RWY ");
                resultString.Append($"Landing runway{landingString} ");

                var lastLocalRunway = landingRunwayArrivals.Last();
                foreach (var landingRunway in landingRunwayArrivals)
                {
                    resultTextString.Append(StringUtilities.ParseSpokenRunway(landingRunway) + " ");
                    resultString.Append(StringUtilities.ParseSpokenRunway(landingRunway, true));
                    if (landingRunway == lastLocalRunway)
                    {
                        resultString.Append("..");
                    }
                    else
                    {
                        resultString.Append(", ");
                    }
                }

                resultString.Append(" ");
            }

            if (landingRunwayLocal.Count > 0)
            {
                var landingString = landingRunwayLocal.Count > 1 ? "s" : "";
                resultTextString.Append($"DEP RWY ");
                resultString.Append($"Departing runway{landingString} ");

                var lastLocalRunway = landingRunwayLocal.Last();
                foreach (var landingRunway in landingRunwayLocal)
                {
                    resultTextString.Append(StringUtilities.ParseSpokenRunway(landingRunway) + " ");
                    resultString.Append(StringUtilities.ParseSpokenRunway(landingRunway, true));
                    if (landingRunway == lastLocalRunway)
                    {
                        resultString.Append("..");
                    }
                    else
                    {
                        resultString.Append(", ");
                    }
                }

                resultString.Append(" ");
            }
        }

        if (landingRunwayLocalGASame.Count > 0 && landingRunwayArrivalsGA.Count > 0 && landingRunwayLocalGASame.SequenceEqual(landingRunwayArrivalsGA))
        {
            var landingString = landingRunwayLocalGASame.Count > 1 ? "s" : "";
            resultTextString.Append($"GA RWY ");
            resultString.Append($"General aviation landing and departing runway{landingString} ");

            var lastlandingRunway = landingRunwayLocalGASame.Last();
            foreach (var landingRunway in landingRunwayLocalGASame)
            {
                resultTextString.Append(StringUtilities.ParseSpokenRunway(landingRunway));
                resultString.Append(StringUtilities.ParseSpokenRunway(landingRunway, true));

                if (landingRunway == lastlandingRunway)
                {
                    resultString.Append("..");
                }
                else
                {
                    resultString.Append(", ");
                }
            }

            resultTextString.Append("IN USE ");
            resultString.Append(" ");
        }
        else
        {
            if (landingRunwayArrivalsGA.Count > 0)
            {
                var landingString = landingRunwayArrivalsGA.Count > 1 ? "s" : "";
                resultTextString.Append($"GA ARR RWY ");
                resultString.Append($"General Aviation landing runway{landingString} ");

                var lastlandingRunay = landingRunwayArrivalsGA.Last();
                foreach (var landingRunway in landingRunwayArrivalsGA)
                {
                    resultTextString.Append(StringUtilities.ParseSpokenRunway(landingRunway));
                    resultString.Append(StringUtilities.ParseSpokenRunway(landingRunway, true));
                    if (landingRunway == lastlandingRunay)
                    {
                        resultString.Append("..");
                    }
                    else
                    {
                        resultString.Append(", ");
                    }
                }

                resultString.Append(" ");
            }

            if (landingRunwayLocalGASame.Count > 0)
            {
                var landingString = landingRunwayLocalGASame.Count > 1 ? "s" : "";
                resultTextString.Append($"GA DEP RWY ");
                resultString.Append($"General Aviation departing runway{landingString} ");

                var lastlandingRunay = landingRunwayLocalGASame.Last();
                foreach (var landingRunway in landingRunwayLocalGASame)
                {
                    resultTextString.Append(StringUtilities.ParseSpokenRunway(landingRunway));
                    resultString.Append(StringUtilities.ParseSpokenRunway(landingRunway, true));
                    if (landingRunway == lastlandingRunay)
                    {
                        resultString.Append("..");
                    }
                    else
                    {
                        resultString.Append(", ");
                    }
                }

                resultString.Append(" ");
            }
        }

        if (airport.region == Phraseology.ICAO)
        {
            var transitionAlt = 0;
            var transLevelGet = commonData.AirportTransLevels.ReturnTransLevelByIcao(airport.icaoId);
            if (transLevelGet > 0)
            {
                airport.transitionLevel = transLevelGet;
                transitionAlt = transLevelGet / 100;
            }
            else
            {
                var paToUse = commonData.AirportTransLevels.ReturnTransAltByIcao(airport.icaoId);

                if (paToUse > 0 && !string.IsNullOrEmpty(atisResult))
                {
                    transitionAlt = ExtensionMethods.RoundUpToNearestTen((paToUse + 28 * (1013 - int.Parse(atisResult))) / 100);
                    airport.transitionLevel = transitionAlt * 100;
                }
            }
            if (transitionAlt > 0)
            {
                if(altitudeIsMeters)
                {
                    var metricTl = FeetToDisplayMeters(transitionAlt * 100);
                    var metricTlWordForm = NumberToWords(metricTl);
                    resultTextString.Append($"TRANSITION-LEVEL {metricTl}M");
                    resultTextString.Append(" ");
                    resultString.Append("Transition level " + metricTlWordForm + " meters..");
                    resultString.Append(" ");
                    llmMetarData.transitionLevel = metricTl.ToString();
                }
                else
                {
                    var transitionChunk = string.Empty;
                    var transitionNumberChunk = string.Empty;

                    string transStr = transitionAlt.ToString("000");

                    for (int i = 0; i < transStr.Length; i++)
                    {
                        char c = transStr[i];
                        if (Char.IsDigit(c))
                        {
                            transitionChunk += ToSpokenNumber(c);
                            transitionNumberChunk += c;
                        }

                        transitionChunk += " ";
                    }

                    resultTextString.Append($"TRANSITION-LEVEL FL{transitionNumberChunk.TrimEnd()}");
                    resultTextString.Append(" ");
                    resultString.Append("Transition level " + transitionChunk.TrimEnd() + "..");
                    resultString.Append(" ");
                    llmMetarData.transitionLevel = transitionNumberChunk;
                }
            }
        }

        for (int i = 0; i < notices.Count; i++)
        {
            if (notices[i] == 1)
            {
                resultTextString.Append("BIRD ACTIVITY REPORTED");
                resultTextString.Append(" ");
                resultString.Append("Bird activity in vicinity of airport..");
                resultString.Append(" ");
            }
            if (notices[i] == 3)
            {
                resultTextString.Append("READBACK ALL HOLD SHORT INSTRUCTIONS");
                resultTextString.Append(" ");
                resultString.Append("Readback all hold short instructions..");
                resultString.Append(" ");
            }

            if (notices[i] == 4)
            {
                resultTextString.Append($"CRANES IN OPERATION AROUND {airport.icaoId}");
                resultTextString.Append(" ");
                resultString.Append($"Numerous cranes in operation around {airportName}..");
                resultString.Append(" ");
            }
            if (notices[i] == 5)
            {
                resultTextString.Append($"TEMP FLIGHT RESTRICTIONS IN EFFECT FOR {airport.icaoId}");
                resultTextString.Append(" ");
                resultString.Append($"Temporary flight restrictions are in effect for {airportName}..");
                resultString.Append(" ");
            }
            if (notices[i] == 6)
            {
                resultTextString.Append("READBACK ALL HOLD SHORT INSTRUCTIONS");
                resultTextString.Append(" ");
                resultString.Append("Read back all hold short instructions..");
                resultString.Append(" ");
            }
        }

        resultTextString.Append($"ACKNOWLEDGE RECEIPT OF INFORMATION {airport.atisInformationLetter} AND ADVISE AIRCRAFT TYPE ON FIRST CONTACT");
        resultTextString.Append(" ");
        resultString.Append($"Advise on initial contact you have information {weatherCode}..");
        resultString.Append(" ");

        var fullCastString = WordConverter.ConvertNumericsToWords(resultString.ToString(), true);
        fullCastString = fullCastString.Replace("..", ",");
        fullCastString = Regex.Replace(fullCastString, " {2,}", " ");

        fullCastString = fullCastString.TrimEnd(' ', ',');
        fullCastString += ".";

        AirportATIS returnATIS = new AirportATIS();
        returnATIS.text = resultTextString.ToString().ToUpper();
        returnATIS.speak = fullCastString;

        return (returnATIS, llmMetarData);
    }

    public static TimeOfDay MapDaySecondsToTimeOfDay(int secondsInDay)
    {
        int hour = secondsInDay / TimeConstants.OneHourInSeconds;

        if (hour < 0 || hour > 23)
        {
            return TimeOfDay.Day;
        }

        if (hour >= 2 && hour < 10) return TimeOfDay.Morning;
        if (hour >= 10 && hour < 14) return TimeOfDay.Day;
        if (hour >= 14 && hour < 18) return TimeOfDay.Afternoon;
        return TimeOfDay.Evening;
    }

    public static string CapitalizeSentences(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        string pattern = @"(^[a-z])|(?<=[\.!\?]\s+)([a-z])";
        string output = Regex.Replace(input, pattern, m => m.Value.ToUpper());

        return output;
    }

    public static string NormaliseCallsign(string callsign)
    {
        if (string.IsNullOrEmpty(callsign))
        {
            return callsign;
        }

        int firstDigitIndex = -1;
        for (int i = 0; i < callsign.Length; i++)
        {
            if (char.IsDigit(callsign[i]))
            {
                firstDigitIndex = i;
                break;
            }
        }

        if (firstDigitIndex < 0)
        {
            return callsign;
        }

        string baseText = callsign[..firstDigitIndex];
        string numericPart = callsign[firstDigitIndex..].TrimStart('0');
        if (string.IsNullOrEmpty(numericPart))
            numericPart = "0";

        return baseText + numericPart;
    }

    /// <summary>
    /// Extracts the last 3 characters for "VHxxx" or "N" callsigns, or the 
    /// last 2 characters for other call-sign prefixes, and either inserts a hyphen after 
    /// the first character or not depending on the value of addHyphenForText.
    /// </summary>
    /// <param name="callsign"></param>
    /// <param name="addHyphenForText"></param>
    /// <returns></returns>
    public static string ShortenCallsignICAO(string callsign, bool addHyphenForText = false)
    {
        if (string.IsNullOrWhiteSpace(callsign) || callsign.Length < 3)
        {
            return callsign;
        }

        var withoutHyphen = callsign.Replace("-", "");

        if (withoutHyphen.Length >= 3 && withoutHyphen.StartsWith("VH", StringComparison.OrdinalIgnoreCase))
        {
            return withoutHyphen.Substring((withoutHyphen.Length - 3), 3);
        }

        if (withoutHyphen.Length >= 4 && withoutHyphen.StartsWith("N", StringComparison.OrdinalIgnoreCase) && char.IsDigit(withoutHyphen[1]))
        {
            return "N" + withoutHyphen.Substring((withoutHyphen.Length - 3), 3);
        }

        if (!addHyphenForText)
        {
            return withoutHyphen.Substring(0, 1) + withoutHyphen.Substring((withoutHyphen.Length - 2), 2);
        }

        return withoutHyphen.Substring(0, 1) + "-" + withoutHyphen.Substring((withoutHyphen.Length - 2), 2);
    }


    /// <summary>
    /// Extracts the last three characters of a callsign (typically used 
    /// in FAA ATC communications) or returns the original callsign if it is too short.
    /// The prefix "N" is removed if present.
    /// </summary>
    /// <param name="callsign"></param>
    /// <returns></returns>
    public static string ShortenCallsignFAA(string callsign)
    {
        if (string.IsNullOrWhiteSpace(callsign))
        {
            return callsign;
        }

        if (callsign.StartsWith("N", StringComparison.OrdinalIgnoreCase))
        {
            callsign = callsign.Substring(1);
        }

        if (callsign.Length < 3)
        {
            EventLogger.Log("Cannot shorten FAA callsign " + callsign + " as it is too short", true);
            return callsign;
        }

        return callsign.Substring(callsign.Length - 3);
    }
    #endregion
}
