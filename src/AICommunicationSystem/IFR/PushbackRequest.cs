namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for pushback.
    /// </summary>
    public class PushbackRequest : AtcRequestBase
    {
        public PushbackRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
