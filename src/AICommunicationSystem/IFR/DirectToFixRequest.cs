namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks to fly direct to a fix.
    /// </summary>
    public class DirectToFixRequest : AtcRequestBase
    {
        public DirectToFixRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
