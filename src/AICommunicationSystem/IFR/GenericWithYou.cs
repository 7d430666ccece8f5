namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The pilot checks in on the frequency.
    /// </summary>
    public class GenericWithYou : AtcRequestBase
    {
        public GenericWithYou(Aircraft aircraft) : base(aircraft)
        {
        }
    }
}
