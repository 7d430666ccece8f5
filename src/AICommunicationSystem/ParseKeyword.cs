using System;

namespace AICommunicationSystem
{
    /// <summary>
    /// A word or phrase a transmission must contain, compared by its rule.
    /// </summary>
    [Serializable]
    public class ParseKeyword
    {
        public string keyword;
        public KeywordParseRule parseRule;
        public string keywordKey;
        public string keywordValue;

        public ParseKeyword(string keyword, KeywordParseRule parseRule, string keywordKey, string keywordValue)
        {
            this.keyword = keyword;
            this.parseRule = parseRule;
            this.keywordKey = keywordKey;
            this.keywordValue = keywordValue;
        }
    }
}
