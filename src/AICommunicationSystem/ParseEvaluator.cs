using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using KeywordParser;

namespace AICommunicationSystem
{
    /// <summary>
    /// One check of a transmission: its keywords, and the controller's correction when they are missing.
    /// </summary>
    [Serializable]
    public class ParseEvaluator
    {
        public bool isRequired = true;
        public int priority;
        public string scriptKey = "";
        public ElementAppendRule elementAppendRule = ElementAppendRule.Join;
        public bool passOnAnyResponse;
        public List<ParseKeyword> keywords = new List<ParseKeyword>();
        public Transmission atcResponse = new Transmission();
        public ScriptGenerator pushScriptOnFailure;

        public ParseKeyword NewKeyword(string keyword, KeywordParseRule parseRule, string keywordKey = "", string keywordValue = "")
        {
            ParseKeyword parseKeyword = new ParseKeyword(keyword, parseRule, keywordKey, keywordValue);
            keywords.Add(parseKeyword);
            return parseKeyword;
        }

        public List<string> ReturnKeywordsStrings()
        {
            List<string> strings = new List<string>();
            foreach (ParseKeyword parseKeyword in keywords)
            {
                strings.Add(parseKeyword.keyword);
            }
            return strings;
        }

        /// <summary>
        /// Passes when the transcription holds, for each rule among the keywords, one of that rule's
        /// keywords (keywords of one rule are alternatives; a runway and a circuit direction are both
        /// needed), or any words at all when passOnAnyResponse is set; an evaluator without keywords passes.
        /// </summary>
        public EvaluatorResult Evaluate(string transcription, PhoneticAlphabet alphabet)
        {
            transcription ??= string.Empty;
            if (keywords.Count == 0 || (passOnAnyResponse && transcription.Trim().Length > 0)) return EvaluatorResult.Pass;

            return keywords.GroupBy(k => k.parseRule).All(rule => rule.Any(k => Matches(k, transcription, alphabet))) ? EvaluatorResult.Pass : EvaluatorResult.Fail;
        }

        private static bool Matches(ParseKeyword keyword, string text, PhoneticAlphabet alphabet)
        {
            if (string.IsNullOrWhiteSpace(keyword.keyword)) return false;

            switch (keyword.parseRule)
            {
                case KeywordParseRule.NumericExact:
                    string number = StringUtilities.ReturnNumbersInString(StringUtilities.WordsToNumbers(keyword.keyword));
                    return number.Length > 0 && Numbers(text).Contains(number);
                case KeywordParseRule.RadioExact:
                    string frequency = Digits(keyword.keyword).TrimEnd('0');
                    return frequency.Length > 0 && Digits(text).Contains(frequency);
                case KeywordParseRule.RunwayExact:
                    List<(string, string)> said = Runways(text);
                    return Runways(keyword.keyword).Any(r => said.Any(s => s.Item1 == r.Item1 && (r.Item2 == "" || s.Item2 == r.Item2)));
                case KeywordParseRule.CallsignExactAlphabetic:
                    string letters = Squash(Spell(text, alphabet));
                    return letters.Contains(Squash(keyword.keyword))
                        || (!string.IsNullOrEmpty(keyword.keywordValue) && letters.Contains(Squash(keyword.keywordValue)));
                case KeywordParseRule.TaxiExact:
                    // The route's taxiway letters ("B, A1" or "Bravo, Alpha" gives "ba") said in order as taxiway names, and
                    // no more, right after "via" when the readback says it, so a holding point's name is not taken for the route.
                    string route = string.Concat(Regex.Matches(Spell(keyword.keyword, alphabet), @"\b[A-Z]{1,2}\d*\b").Select(m => StringUtilities.ExtractTaxiwayPrefix(m.Value))).ToLower();
                    List<string> words = Regex.Split(Spell(text, alphabet).Trim(), @"[\s,.]+").ToList();
                    int via = words.FindIndex(w => w.Equals("via", StringComparison.OrdinalIgnoreCase));
                    IEnumerable<int> starts = via >= 0 ? new[] { via + 1 } : Enumerable.Range(0, words.Count).Where(i => i == 0 || TaxiwayLetters(words.Skip(i - 1).Take(1)) == "");
                    return route.Length > 0 && starts.Any(start => TaxiwayLetters(words.Skip(start)) == route);
                default:
                    return Squash(text).Contains(Squash(keyword.keyword));
            }
        }

        // Lower case, numbers as digits, no punctuation or spaces.
        private static string Squash(string input) => StringUtilities.RemovePunctuationAndSpaces(StringUtilities.WordsToNumbers(input));

        private static string Digits(string input) => StringUtilities.ReturnNumbersInString(StringUtilities.WordsToNumbers(input));

        private static List<string> Numbers(string input) =>
            Regex.Matches(StringUtilities.RemoveSpacesBetweenNumbers(StringUtilities.WordsToNumbers(input)), @"\d+").Select(m => m.Value).ToList();

        // Runway number without leading zero, and side letter (or empty).
        private static List<(string, string)> Runways(string input) =>
            Regex.Matches(StringUtilities.WordsToNumbers(input).ToLower(), @"\b(\d)\s*(\d)?\s*(left|right|center|centre|l|r|c)?\b")
                .Select(m => ((m.Groups[1].Value + m.Groups[2].Value).TrimStart('0'), m.Groups[3].Success ? m.Groups[3].Value.Substring(0, 1) : ""))
                .ToList();

        // The letters of the taxiway names ("c", "a1", "a 1") that the words begin with.
        private static string TaxiwayLetters(IEnumerable<string> words) => string.Concat(words
            .TakeWhile(w => Regex.IsMatch(w, @"^([a-z]\d*|[a-z]{2}\d+|\d+)$", RegexOptions.IgnoreCase))
            .Select(StringUtilities.ExtractTaxiwayPrefix)).ToLower();

        // Phonetic words as their letters: "golf bravo" becomes "g b".
        private static string Spell(string input, PhoneticAlphabet alphabet)
        {
            if (alphabet == null) return input;
            return string.Join(" ", input.Split(' ').Select(w =>
            {
                string bare = StringUtilities.RemovePunctuationAndSpaces(w);
                foreach (PhoneticAlphabet.AlphabetPairs pair in alphabet.AlphabetData)
                    if (StringUtilities.RemovePunctuationAndSpaces(pair.code) == bare) return pair.letter;
                return w;
            }));
        }
    }
}
