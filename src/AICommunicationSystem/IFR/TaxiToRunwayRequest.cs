namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for taxi to the departure runway.
    /// </summary>
    public class TaxiToRunwayRequest : AtcRequestBase
    {
        public TaxiToRunwayRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
