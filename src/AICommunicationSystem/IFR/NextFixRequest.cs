namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for the next fix.
    /// </summary>
    public class NextFixRequest : AtcRequestBase
    {
        public NextFixRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
