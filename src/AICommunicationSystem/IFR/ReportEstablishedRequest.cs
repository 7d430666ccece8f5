namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot reports established on the approach.
    /// </summary>
    public class ReportEstablishedRequest : AtcRequestBase
    {
        public ReportEstablishedRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
