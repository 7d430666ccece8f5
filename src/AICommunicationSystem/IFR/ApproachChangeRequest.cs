namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for a different approach.
    /// </summary>
    public class ApproachChangeRequest : AtcRequestBase
    {
        public ApproachChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
