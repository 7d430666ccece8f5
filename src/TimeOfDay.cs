/// <summary>
/// Four parts of the day in order Morning, Day, Afternoon, Evening, with ordinal values 0 to 3.
/// </summary>
public enum TimeOfDay
{
    Morning,
    Day,
    Afternoon,
    Evening
}
