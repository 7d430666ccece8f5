using System;

namespace CPDLCSystem
{
    /// <summary>
    /// The player's datalink (CPDLC) connection: logon state and the instructions sent to the aircraft.
    /// </summary>
    public class CPDLC_Server : Singleton<CPDLC_Server>
    {
        public static bool PlayerLoggedIntoCPDLC { get; private set; }

        /// <summary>
        /// False until the datalink is written (issue 8), so scripts are spoken.
        /// </summary>
        public bool IsAltitudeAppropriateForCPDLCMessage() => false;

        public bool PendingCPDLCRequestInSystem() => false;

        public void SendNewCPDLCInstruction(CPDLCMessage.Message message, AICommunicationSystem.ScriptGenerator generator)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}
