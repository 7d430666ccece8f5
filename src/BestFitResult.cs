/// <summary>
/// An action name and how well a transcription fits its keywords.
/// </summary>
public class BestFitResult
{
    public string ParserName { get; set; }
    public float Score { get; set; }

    public BestFitResult(string parserName, float score)
    {
        ParserName = parserName;
        Score = score;
    }
}
