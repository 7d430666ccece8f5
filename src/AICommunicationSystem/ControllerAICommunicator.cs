using System;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Plays a controller's Script: speaks the ATC parts, waits for and checks the pilot's readback.
    /// </summary>
    public class ControllerAICommunicator : MonoBehaviour
    {
        public enum CommunicationType
        {
            AtcBroadcast,
            Traffic,
            Player
        }

        public Aircraft CommunicatingAircraft { get; private set; }

        public void Initialize(Script script, Aircraft aircraft, CommunicationType communicationType, bool doNotGenerateSpeech)
        {
            throw new NotImplementedException("issue 5");
        }

        public void SubmitPlayerAction(Aircraft aircraft, Communication communication, PlayerAction playerAction, bool doNotGenerateSpeech)
        {
            throw new NotImplementedException("issue 5");
        }

        public void ResetStateMachine()
        {
            CommunicatingAircraft = null;
        }
    }
}
