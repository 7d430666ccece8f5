namespace AICommunicationSystem
{
    /// <summary>
    /// Whether an evaluator's correction joins the others into one reply or is said on its own.
    /// </summary>
    public enum ElementAppendRule
    {
        Join,
        Standalone
    }
}
