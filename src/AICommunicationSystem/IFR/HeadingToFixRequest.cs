namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for the heading to the next fix.
    /// </summary>
    public class HeadingToFixRequest : AtcRequestBase
    {
        public HeadingToFixRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
