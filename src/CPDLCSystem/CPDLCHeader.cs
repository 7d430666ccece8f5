namespace CPDLCSystem
{
    /// <summary>
    /// A message's reference and the answer it asks for.
    /// </summary>
    public class CPDLCHeader
    {
        public enum ResponseRequired
        {
            NE,
            WU
        }

        public string messageReference;
        public ResponseRequired responseRequired;

        public CPDLCHeader(string messageReference, ResponseRequired responseRequired)
        {
            this.messageReference = messageReference;
            this.responseRequired = responseRequired;
        }
    }
}
