/*
 * Holds one pilot call's menu flags, phrases and parse entry; subclasses such as
 * GenericWithYouAction rebuild the transmission and parse entry in RegenerateAction and build a
 * controller request in ReturnRequest.
 */
using System;

namespace AICommunicationSystem
{
    /// <summary>
    /// A call the pilot can make: its menu name, the phrases to say and the keywords that match it.
    /// </summary>
    [Serializable]
    public class PlayerAction
    {
        public string actionName;
        public string actionLlmHint;
        public int priority;
        public bool showAction = true;
        public bool sayAgainAction;
        public bool isExclusiveSubMenu;
        public bool isSubMenuExpander;
        public bool autoRespondAnnounceAction;
        public bool cacheTranscription;
        public bool passIfAnyEvaluatorsFound;
        public Transmission transmission = new Transmission();
        public ParseEntry parseEntry = new ParseEntry();

        protected Aircraft aircraft;
        protected CommonData commonData;

        public PlayerAction(Aircraft aircraft, CommonData commonData)
        {
            this.aircraft = aircraft;
            this.commonData = commonData;
        }

        /// <summary>
        /// Does nothing here, so an action built by PilotCommunication.NewAction keeps the phrase
        /// and keywords set on it from outside.
        /// </summary>
        public virtual void RegenerateAction() { }

        public virtual void OnSubMenuExpand() { }

        /// <summary>
        /// Null means the call raises no request for the controller.
        /// </summary>
        public virtual AtcRequestBase ReturnRequest() => null;
    }
}
