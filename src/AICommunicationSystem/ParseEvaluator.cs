using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// One check of a transmission: its keywords, and the controller's correction when they are missing.
    /// </summary>
    [Serializable]
    public class ParseEvaluator
    {
        public bool isRequired = true;
        public int priority;
        public string scriptKey = "";
        public ElementAppendRule elementAppendRule = ElementAppendRule.Join;
        public bool passOnAnyResponse;
        public List<ParseKeyword> keywords = new List<ParseKeyword>();
        public Transmission atcResponse = new Transmission();
        public ScriptGenerator pushScriptOnFailure;

        public ParseKeyword NewKeyword(string keyword, KeywordParseRule parseRule, string keywordKey = "", string keywordValue = "")
        {
            ParseKeyword parseKeyword = new ParseKeyword(keyword, parseRule, keywordKey, keywordValue);
            keywords.Add(parseKeyword);
            return parseKeyword;
        }

        public List<string> ReturnKeywordsStrings()
        {
            List<string> strings = new List<string>();
            foreach (ParseKeyword parseKeyword in keywords)
            {
                strings.Add(parseKeyword.keyword);
            }
            return strings;
        }
    }
}
