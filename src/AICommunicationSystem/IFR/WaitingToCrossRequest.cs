namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot reports holding short, waiting to cross a runway.
    /// </summary>
    public class WaitingToCrossRequest : AtcRequestBase
    {
        public WaitingToCrossRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
