/*
 * Shared spawn timing constant: half a week in seconds.
 */
namespace TrafficAI
{
    public static class TrafficSpawnConstants
    {
        public const int HalfWeekInSeconds = TimeConstants.OneWeekInSeconds / 2;
    }
}
