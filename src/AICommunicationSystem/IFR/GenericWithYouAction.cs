namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Player action: check in on the frequency, with the ATIS letter when the arrival has one.
    /// </summary>
    public class GenericWithYouAction : IFRPlayerAction
    {
        private bool hasAtis;
        private string atisInformationLetter;

        public GenericWithYouAction(Aircraft aircraft, CommonData commonData, bool hasAtis, string atisInformationLetter) : base(aircraft, commonData)
        {
            actionName = "Check In";
            autoRespondAnnounceAction = true;
            this.hasAtis = hasAtis;
            this.atisInformationLetter = atisInformationLetter;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string atis = hasAtis && !string.IsNullOrEmpty(atisInformationLetter) ? $", information {atisInformationLetter}" : string.Empty;

            transmission = new Transmission();
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, with you{atis}.", $"{aircraft.AircraftData.CallsignSpoken}, with you{atis}.");

            parseEntry = new ParseEntry();
            parseEntry.NewEvaluator().NewKeyword("with you", KeywordParseRule.Exact);
        }

        /// <summary>
        /// The request carries the transcription, in which the controller looks for the ATIS letter.
        /// </summary>
        public override AtcRequestBase ReturnRequest() => new GenericWithYou(aircraft)
        {
            submittedTranscription = aircraft.IsPlayer ? string.Join(" ", commonData.SpeechTranscription.Words) : string.Empty
        };
    }
}
