/*
 * Holds the ordered list of keyword evaluators a pilot transmission is checked against to match an
 * action.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// The keyword checks that a pilot transmission must pass to match an action.
    /// </summary>
    [Serializable]
    public class ParseEntry
    {
        public List<ParseEvaluator> parseEvaluators = new List<ParseEvaluator>();

        /// <summary>
        /// Defaults give a required evaluator with priority 0, no script key and the Join append
        /// rule.
        /// </summary>
        public ParseEvaluator NewEvaluator(bool isRequired = true, int priority = 0, string key = "", ElementAppendRule appendRule = ElementAppendRule.Join)
        {
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.isRequired = isRequired;
            parseEvaluator.priority = priority;
            parseEvaluator.scriptKey = key;
            parseEvaluator.elementAppendRule = appendRule;
            // Evaluators keep the order in which they were created.
            parseEvaluators.Add(parseEvaluator);
            return parseEvaluator;
        }
    }
}
