namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for a different arrival runway.
    /// </summary>
    public class RunwayChangeRequest : AtcRequestBase
    {
        public RunwayChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
