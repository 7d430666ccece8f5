using UnityEngine;

/// <summary>
/// Program log, written through the engine's debug log.
/// </summary>
public static class EventLogger
{
    public static void Log(string message, bool debug = false)
    {
        Debug.Log(message);
    }

    public static void LogError(string message, bool debug = false)
    {
        Debug.LogError(message);
    }
}
