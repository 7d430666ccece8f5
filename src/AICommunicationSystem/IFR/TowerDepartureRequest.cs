namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot reports ready for departure.
    /// </summary>
    public class TowerDepartureRequest : AtcRequestBase
    {
        public TowerDepartureRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
