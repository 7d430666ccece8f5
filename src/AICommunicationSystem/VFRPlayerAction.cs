namespace AICommunicationSystem
{
    /// <summary>
    /// An action offered only to VFR aircraft.
    /// </summary>
    public class VFRPlayerAction : PlayerAction
    {
        public VFRPlayerAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
        }
    }
}
