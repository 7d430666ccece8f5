namespace AICommunicationSystem
{
    /// <summary>
    /// A pilot's call waiting in a controller's pending requests.
    /// </summary>
    public abstract class AtcRequestBase
    {
        public Aircraft Aircraft { get; private set; }

        public string submittedTranscription;

        protected AtcRequestBase(Aircraft aircraft)
        {
            Aircraft = aircraft;
        }
    }
}
