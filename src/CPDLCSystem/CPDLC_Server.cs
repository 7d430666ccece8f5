using System.Collections.Generic;
using UnityEngine;

namespace CPDLCSystem
{
    /// <summary>
    /// The player's datalink (CPDLC) connection: logon state and the instructions sent to the aircraft.
    /// </summary>
    public class CPDLC_Server : Singleton<CPDLC_Server>
    {
        public static bool PlayerLoggedIntoCPDLC { get; private set; }

        [SerializeField] private CommonData commonData;

        // Datalink is used en route only, at and above this altitude.
        [SerializeField] private int minimumAltitudeFeet = 10000;

        private readonly List<(CPDLCMessage.Message message, AICommunicationSystem.ScriptGenerator generator)> openMessages = new List<(CPDLCMessage.Message, AICommunicationSystem.ScriptGenerator)>();

        public IReadOnlyList<(CPDLCMessage.Message message, AICommunicationSystem.ScriptGenerator generator)> OpenMessages => openMessages;

        /// <summary>
        /// Logs the player on to the live center whose logon code is given; false when none has it.
        /// </summary>
        public bool Logon(string logonCode)
        {
            foreach (AICommunicationSystem.ControllerAI center in FindObjectsOfType<AICommunicationSystem.ControllerAI>())
            {
                if (center.IsCenter && !string.IsNullOrEmpty(logonCode) && center.CPDLCLogonCode == logonCode)
                {
                    PlayerLoggedIntoCPDLC = true;
                    return true;
                }
            }
            return false;
        }

        public void Logoff()
        {
            PlayerLoggedIntoCPDLC = false;
            openMessages.Clear();
        }

        public bool IsAltitudeAppropriateForCPDLCMessage()
        {
            PlayerAircraft player = commonData.PlayerData.playerAircraft;
            return player != null && !player.AircraftData.IsOnGround && player.AircraftData.Altitude >= minimumAltitudeFeet;
        }

        private bool pendingRequest;

        public bool PendingCPDLCRequestInSystem() => pendingRequest;

        /// <summary>
        /// The pilot's downlink request for an altitude ("REQUEST CLIMB TO FL140"), put to the controller the player is tuned to.
        /// </summary>
        public void SendRequest(string text)
        {
            PlayerAircraft player = commonData.PlayerData.playerAircraft;
            Debug.Log($"[CPDLC] {player.FlightPlan.planCallsign}: {text}");
            commonData.SpeechTranscription.SetTranscription(text);
            pendingRequest = true;
            player.TunedControllerAI.AddRequest(new AICommunicationSystem.IFR.AltitudeChangeRequest(player));
        }

        public void SendNewCPDLCInstruction(CPDLCMessage.Message message, AICommunicationSystem.ScriptGenerator generator)
        {
            pendingRequest = false;
            Debug.Log($"[CPDLC] {message.fromCallsign} -> {message.toCallsign}: {message.text}" + (message.header.responseRequired == CPDLCHeader.ResponseRequired.WU ? " (WILCO/UNABLE)" : string.Empty));
            if (message.header.responseRequired == CPDLCHeader.ResponseRequired.WU)
            {
                openMessages.Add((message, generator));
            }
        }

        /// <summary>
        /// The pilot answers the oldest open message; a WILCO to the last open message of a script completes it.
        /// </summary>
        public void Respond(bool wilco)
        {
            if (openMessages.Count == 0) return;
            (CPDLCMessage.Message message, AICommunicationSystem.ScriptGenerator generator) = openMessages[0];
            openMessages.RemoveAt(0);
            Debug.Log($"[CPDLC] {message.toCallsign} -> {message.fromCallsign}: {(wilco ? "WILCO" : "UNABLE")}");
            if (!wilco)
            {
                openMessages.RemoveAll(m => m.generator == generator);
                return;
            }
            if (!openMessages.Exists(m => m.generator == generator))
            {
                generator.OnScriptComplete();
            }
        }
    }
}
