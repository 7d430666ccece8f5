/// <summary>
/// Durations in seconds for an hour, a day, two days and a week, each a multiple of 3600.
/// </summary>
public static class TimeConstants
{
    public const int OneHourInSeconds = 3600;
    public const int OneDayInSeconds = 86400;
    public const int TwoDaysInSeconds = 172800;
    public const int OneWeekInSeconds = 604800;
}
