namespace AICommunicationSystem
{
    /// <summary>
    /// A transmission no action matched; answered with the LLM reply or a "say again".
    /// </summary>
    public class LLMFalldownRequest : AtcRequestBase
    {
        public LLMFalldownRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
