namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot reports going around.
    /// </summary>
    public class TowerGoAroundRequest : AtcRequestBase
    {
        public TowerGoAroundRequest(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
