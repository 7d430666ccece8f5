/*
 * Holds a script as an ordered list of communications plus a completion callback. Factory methods
 * create each kind of communication, set its flags, put it in the list and return it for the
 * caller to fill in. Generators build a script by calling these methods in the order the exchange
 * should happen. CombineScripts appends another script's list onto this one.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class Script
    {
        public Action OnScriptComplete { get; private set; }

        /// <summary>
        /// The order of this list is the order of the exchange. Every factory method appends to the
        /// end, except NewEvaluatorCommunication when insertNext is set.
        /// </summary>
        public List<Communication> communications = new List<Communication>();

        public Script(Action onScriptComplete)
        {
            OnScriptComplete = onScriptComplete;
        }

        /// <summary>
        /// Replaces the callback given to the constructor; assigning null leaves the script with no
        /// completion action.
        /// </summary>
        public void SetOnScriptComplete(Action onScriptComplete)
        {
            OnScriptComplete = onScriptComplete;
        }

        public EvaluatorCommunication NewEvaluatorCommunication(bool evaluateCachedTranscription = false, bool insertNext = false)
        {
            EvaluatorCommunication communication = new EvaluatorCommunication();
            communication.evaluateCachedTranscription = evaluateCachedTranscription;
            // With insertNext the evaluator goes to index 0, ahead of everything already added: a
            // list [Atc, Pilot] becomes [Evaluator, Atc, Pilot]. Otherwise it is appended like the
            // others.
            communications.Insert(insertNext ? 0 : communications.Count, communication);
            return communication;
        }
        
        public AtcCommunication NewAtcCommunication(bool terminateOnExit = false)
        {
            AtcCommunication communication = new AtcCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }
        
        public PilotCommunication NewPilotCommunication(bool terminateOnExit = false)
        {
            PilotCommunication communication = new PilotCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }

        /// <summary>
        /// Unlike the other factory methods, this one defaults terminateOnExit to true.
        /// </summary>
        public PlayerAutoCommunication NewGenericCommunication(bool terminateOnExit = true)
        {
            PlayerAutoCommunication communication = new PlayerAutoCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }

        public TrafficCommunication NewTrafficCommunication(bool terminateOnExit = false)
        {
            TrafficCommunication communication = new TrafficCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }

        /// <summary>
        /// Appends the other script's communications, by reference, after this script's own, so
        /// both scripts then hold the same objects. The other script's completion callback is not
        /// carried over, and a null script is ignored.
        /// </summary>
        public void CombineScripts(Script addScript)
        {
            if (addScript == null)
            {
                return;
            }
            
            foreach (Communication communication in addScript.communications)
            {
                communications.Add(communication);
            }
        }
    }
    
    [Serializable]
    public abstract class Communication
    {
        public bool terminateScriptOnAtcExit;
        public bool isRepeat;
    }

    [Serializable]
    public class EvaluatorCommunication : Communication
    {
        public ScriptGenerator pushScriptOnStart; // used to force an instant script
        public List<ParseEvaluator> parseEvaluators = new List<ParseEvaluator>();
        public bool evaluateCachedTranscription;
        public bool pushLastTranscriptionToCachedOnStart;

        /// <summary>
        /// The defaults give a required evaluator with priority 0, an empty key and the Join append
        /// rule. Each call adds one more evaluator to this communication.
        /// </summary>
        public ParseEvaluator NewEvaluator(bool isRequired = true, int priority = 0, string key = "", ElementAppendRule appendRule = ElementAppendRule.Join)
        {
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.isRequired = isRequired;
            parseEvaluator.priority = priority;
            parseEvaluator.scriptKey = key;
            parseEvaluator.elementAppendRule = appendRule;
            parseEvaluators.Add(parseEvaluator);
            return parseEvaluator;
        }
    }

    [Serializable]
    public class AtcCommunication : Communication
    {
        public Transmission transmission = new Transmission();
        public InfoBoxItemData infoBoxItemData = new InfoBoxItemData();
    }

    [Serializable]
    public class TrafficCommunication : Communication
    {
        public Transmission transmission = new Transmission();
    }
    
    [Serializable]
    public class PlayerAutoCommunication : Communication
    {
        public Transmission transmission = new Transmission();
    }
}
