namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for engine start.
    /// </summary>
    public class IFRStartupRequest : AtcRequestBase
    {
        public IFRStartupRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
