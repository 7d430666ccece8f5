/*
 * Source labels for transmission log entries: ATC, traffic or the player.
 */
namespace UI
{
    public enum TransmissionLogType
    {
        ATC,
        Traffic,
        Player
    }
}
