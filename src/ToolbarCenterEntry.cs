/// <summary>
/// The center entry sent to the toolbar as JSON: frequency, facility name, facility type, CPDLC logon code.
/// </summary>
public class ToolbarCenterEntry<T1, T2, T3, T4>
{
    public T1 freq { get; }
    public T2 name { get; }
    public T3 type { get; }
    public T4 cpdlc { get; }

    public ToolbarCenterEntry(T1 freq, T2 name, T3 type, T4 cpdlc)
    {
        this.freq = freq;
        this.name = name;
        this.type = type;
        this.cpdlc = cpdlc;
    }
}
