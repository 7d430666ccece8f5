/*
 * Lists the rules a keyword can be matched under when a transmission is parsed.
 */
namespace AICommunicationSystem
{
    public enum KeywordParseRule
    {
        Exact,
        NumericExact,
        RunwayExact,
        TaxiExact,
        RadioExact,
        CallsignExactAlphabetic
    }
}
