namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot reports ready for descent.
    /// </summary>
    public class ReadyDescentRequest : AtcRequestBase
    {
        public ReadyDescentRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
