/*
 * Holds datalink message data. A Message records the sender and receiver callsigns, the message
 * type, the text and a CPDLCHeader, all set together by its constructor and left as public fields.
 */
namespace CPDLCSystem
{
    public class CPDLCMessage
    {
        public enum MESSAGE_TYPE
        {
            /// <summary>
            /// CPDLC is the only message type.
            /// </summary>
            CPDLC
        }

        /// <summary>
        /// One datalink message from a sender to a receiver.
        /// </summary>
        public class Message
        {
            public string fromCallsign;
            public string toCallsign;
            public MESSAGE_TYPE messageType;
            public string text;
            public CPDLCHeader header;

            public Message(string fromCallsign, string toCallsign, MESSAGE_TYPE messageType, string text, CPDLCHeader header)
            {
                this.fromCallsign = fromCallsign;
                this.toCallsign = toCallsign;
                this.messageType = messageType;
                this.text = text;
                this.header = header;
            }
        }
    }
}
