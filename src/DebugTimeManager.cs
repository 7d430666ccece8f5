/*
 * In the editor, when no simulator is connected, advances PlayerData's Zulu time each frame from
 * Time.deltaTime. From it, it derives local time, hours, minutes, time of day and a week-long
 * traffic offset, and it rolls over to the next weekday at the end of a day. Start records the
 * starting time and weekday, and OnApplicationQuit writes them back so that the time run forward
 * during the session is undone.
 */
using UnityEngine;

public class DebugTimeManager : MonoBehaviour
{
    [SerializeField] PlayerData playerData;
    [SerializeField] DebugData debugData;

    int startZuluTime;

    int startZuluDay;
    int startZuluHour;
    int startZuluMin;

    /// <summary>
    /// Base Zulu second that timer is added to; it is re-based whenever PlayerData's time has moved
    /// more than 3500 seconds past it from elsewhere.
    /// </summary>
    int zuluCounter;

    float timer;
    private void Update()
    {
        if (!Application.isEditor) return;

        if (Singleton<ServerCommunicator>.main.IsSimConnected) return;

        timer += Time.deltaTime;

        if (playerData.simZuluSecondsOfDay > zuluCounter + 3500)
        {
            timer = 0;
            zuluCounter = playerData.simZuluSecondsOfDay;
        }

        playerData.simZuluSecondsOfDay = zuluCounter + (int)timer;

        // Adding a day and taking the second modulo keeps the result between zero and one day even
        // when a negative offset makes the sum negative, since C# % keeps the sign of the left
        // operand.
        playerData.simLocalSecondsOfDay = ((playerData.simZuluSecondsOfDay + playerData.LocalTimeZoneOffset * TimeConstants.OneHourInSeconds) % TimeConstants.OneDayInSeconds + TimeConstants.OneDayInSeconds) % TimeConstants.OneDayInSeconds;

        playerData.SetZuluHours(playerData.simZuluSecondsOfDay / TimeConstants.OneHourInSeconds);
        playerData.SetZuluMins((playerData.simZuluSecondsOfDay % TimeConstants.OneHourInSeconds) / 60);

        playerData.timeOfDay = StringUtilities.MapDaySecondsToTimeOfDay(playerData.simLocalSecondsOfDay);

        // Day wrap-around logic
        if (playerData.simZuluSecondsOfDay >= TimeConstants.OneDayInSeconds)
        {
            playerData.simZuluSecondsOfDay = 0;

            playerData.SetZuluHours(0);
            playerData.SetZuluMins(0);

            // Reset timers
            timer = 0;
            // Counter and timer go to zero together so the next frame counts from midnight rather
            // than from the old base.
            zuluCounter = 0;

            // Advance day of the week
            playerData.simDayOfWeekNum = (playerData.simDayOfWeekNum + 1) % 7;
        }

        // Update traffic seconds (based on day of the week and Zulu time)
        playerData.SetTrafficSeconds(playerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds + playerData.simZuluSecondsOfDay);
    }

    void Start()
    {
        startZuluTime = playerData.simZuluSecondsOfDay;
        zuluCounter = startZuluTime;
        startZuluDay = playerData.simDayOfWeekNum;

        startZuluHour = playerData.ZuluHours;
        startZuluMin = playerData.ZuluMinutes;
    }

    void OnApplicationQuit()
    {
        if (!Application.isEditor) return;

        if (Singleton<ServerCommunicator>.main.IsSimConnected) return;

        playerData.simZuluSecondsOfDay = startZuluTime;
        playerData.simDayOfWeekNum = startZuluDay;

        playerData.SetZuluHours(startZuluHour);
        playerData.SetZuluMins(startZuluMin);

        playerData.SetTrafficSeconds(playerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds + playerData.simZuluSecondsOfDay);
    }
}
