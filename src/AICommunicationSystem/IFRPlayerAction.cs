namespace AICommunicationSystem
{
    /// <summary>
    /// An action offered only to IFR aircraft.
    /// </summary>
    public class IFRPlayerAction : PlayerAction
    {
        public IFRPlayerAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
        }
    }
}
