using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// The pilot's part of a script: the readback actions, any one of which the player may give.
    /// </summary>
    [Serializable]
    public class PilotCommunication : Communication
    {
        public List<PlayerAction> actions = new List<PlayerAction>();

        /// <summary>
        /// When set, the pilot's reply is not said for them.
        /// </summary>
        public bool suppressAutoRespond;

        /// <summary>
        /// The readback map entry names the action; text and speak, when given, are its first phrase.
        /// </summary>
        public PlayerAction NewAction(Aircraft targetAircraft, CommonData commonData, string readbackMapEntry, bool showAction = true, string text = "", string speak = "")
        {
            PlayerAction action = new PlayerAction(targetAircraft, commonData);
            action.actionName = readbackMapEntry;
            action.showAction = showAction;

            if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(speak))
            {
                action.transmission.NewPhrase(text, speak);
            }

            actions.Add(action);
            return action;
        }
    }
}
