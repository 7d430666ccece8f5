using GroundServices;

/// <summary>
/// The simulator's ground-services add-on (GSX), which runs the pushback.
/// </summary>
public class GSX : Singleton<GSX>
{
    /// <summary>
    /// Asks the add-on for the user aircraft's pushback; nothing happens when it is not installed.
    /// </summary>
    public void ExecutePushbackFlow()
    {
        GroundServicesAddon.Running?.RequestPushback();
    }
}
