/// <summary>
/// A frequency entry sent to the toolbar as JSON: frequency, facility name, facility type.
/// </summary>
public class ToolbarFrequencyEntry<T1, T2, T3>
{
    public T1 freq { get; }
    public T2 name { get; }
    public T3 type { get; }

    public ToolbarFrequencyEntry(T1 freq, T2 name, T3 type)
    {
        this.freq = freq;
        this.name = name;
        this.type = type;
    }
}
