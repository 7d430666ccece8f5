using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Matches a transcription against the keyword alternatives of named actions.
/// </summary>
public class BestFitParser
{
    private readonly Dictionary<string, List<(List<string> keywords, bool isRequired)>> alternativesByName = new();

    public void AddKeywordAlternatives(string parserName, List<string> keywords, bool isRequired)
    {
        if (!alternativesByName.TryGetValue(parserName, out var alternatives))
        {
            alternatives = new List<(List<string>, bool)>();
            alternativesByName.Add(parserName, alternatives);
        }
        alternatives.Add((keywords, isRequired));
    }

    /// <summary>
    /// Every name with at least one matched keyword group, best last.
    /// </summary>
    public List<BestFitResult> GetAllPossibleForText(string text) =>
        Score(text).Where(s => s.matched > 0).OrderBy(s => s.result.Score).Select(s => s.result).ToList();

    /// <summary>
    /// The best name whose required groups all match, or null when none fits.
    /// </summary>
    public BestFitResult GetBestFitForText(string text) =>
        Score(text).Where(s => s.matched > 0 && s.requiredMet).OrderBy(s => s.result.Score).Select(s => s.result).LastOrDefault();

    // The score is the share of a name's keyword groups that have a keyword in the text.
    private IEnumerable<(BestFitResult result, int matched, bool requiredMet)> Score(string text)
    {
        string lower = (text ?? string.Empty).ToLowerInvariant();
        foreach (var pair in alternativesByName)
        {
            int matched = 0;
            bool requiredMet = true;
            foreach (var (keywords, isRequired) in pair.Value)
            {
                bool found = keywords.Any(k => !string.IsNullOrEmpty(k) && lower.Contains(k.ToLowerInvariant()));
                if (found) matched++;
                else if (isRequired) requiredMet = false;
            }
            yield return (new BestFitResult(pair.Key, pair.Value.Count == 0 ? 0 : (float)matched / pair.Value.Count), matched, requiredMet);
        }
    }
}
