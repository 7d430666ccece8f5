namespace AICommunicationSystem.VFR
{
    public class VFR_ArrivalTaxiRequest : AtcRequestBase
    {
        /// <summary>
        /// True once the pilot has chosen parking, circuits or a VFR departure.
        /// </summary>
        public bool IntentionsValidated;

        public VFR_ArrivalTaxiRequest(Aircraft aircraft, bool intentionsValidated = false) : base(aircraft)
        {
            IntentionsValidated = intentionsValidated;
        }
    }
}
