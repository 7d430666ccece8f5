namespace KeywordParser
{
    /// <summary>
    /// The outcome of checking a transcription against one parse evaluator.
    /// </summary>
    public enum EvaluatorResult
    {
        Pass,
        Fail
    }
}
