using System;

/// <summary>
/// The simulator's ground-services add-on (GSX), which runs the pushback.
/// </summary>
public class GSX : Singleton<GSX>
{
    public void ExecutePushbackFlow()
    {
        throw new NotImplementedException("issue 7");
    }
}
