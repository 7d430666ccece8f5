namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot reports the field in sight.
    /// </summary>
    public class AirportInSightRequest : AtcRequestBase
    {
        public AirportInSightRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
