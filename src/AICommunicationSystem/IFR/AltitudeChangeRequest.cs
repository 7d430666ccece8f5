namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot asks for a different altitude.
    /// </summary>
    public class AltitudeChangeRequest : AtcRequestBase
    {
        public AltitudeChangeRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
