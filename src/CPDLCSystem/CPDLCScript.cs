using System.Collections.Generic;

namespace CPDLCSystem
{
    /// <summary>
    /// The datalink messages of one script, sent in order.
    /// </summary>
    public class CPDLCScript
    {
        public List<CPDLCMessage.Message> CPDLCMessagesInScript = new List<CPDLCMessage.Message>();
    }
}
