namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for a different departure runway.
    /// </summary>
    public class DifferentDepartureRunwayRequest : AtcRequestBase
    {
        public DifferentDepartureRunwayRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
