/*
 * Reads an airport's ATIS as a coroutine. It waits until the airport's METAR is present and not
 * updating, builds the ATIS text if it is missing, then picks the airport's voice once. It sends
 * one ATC transmission per pass to the speech generator, pausing between passes. GenerateAtis
 * always stops any running reading first, so only one routine runs per component. StopAtis cuts
 * both the coroutine and the audio.
 */
using System.Collections;
using ControllerVoices;
using SpeechEngine;
using UnityEngine;

/// <summary>
/// Reads an airport's ATIS through its own proxy speech generator, repeating while loop is set.
/// </summary>
public class AtisSpeechEngine : MonoBehaviour
{
    [SerializeField] private SpeechGenerator speechGenerator;
    [SerializeField] private ControllerVoiceRequestEvent onControllerVoiceRequest;
    [SerializeField] private float repeatPauseSeconds = 2f;

    private Coroutine atisRoutine;

    /// <summary>
    /// True only while a routine exists and audio is actually playing, so it is false during the
    /// METAR wait and the pauses.
    /// </summary>
    public bool IsPlayingAtis => atisRoutine != null && speechGenerator.IsPlaying;

    public void GenerateAtis(string airportIcao, WorldCoordinate worldCoord, CommonData commonData, bool loop)
    {
        StopAtis();
        atisRoutine = StartCoroutine(PlayAtis(airportIcao, worldCoord, commonData, loop));
    }

    public void StopAtis()
    {
        if (atisRoutine == null) return;

        StopCoroutine(atisRoutine);
        atisRoutine = null;
        speechGenerator.StopSpeechAudio();
    }

    private IEnumerator PlayAtis(string airportIcao, WorldCoordinate worldCoord, CommonData commonData, bool loop)
    {
        Airport airport = commonData.AirportData.ReturnAirportByIcao(airportIcao);
        // An unknown ICAO ends the routine silently without speaking.
        if (airport == null) yield break;

        // The ATIS is read from the airport's METAR, which may still be on its way.
        while (string.IsNullOrEmpty(airport.metar) || airport.metarUpdating) yield return null;
        if (string.IsNullOrEmpty(airport.atis?.speak)) airport.GenerateAtis(commonData);

        // The airport's voice, chosen as its controllers' voices are.
        ControllerCharacter character = onControllerVoiceRequest.Invoke(airport.areaCode, worldCoord, airport.icaoId);
        // Unity's integer Random.Range excludes the max, so a range of (3, 7) yields 3 to 6.
        int speaker = Random.Range(character.LocalVoiceIndexMinMax.x, character.LocalVoiceIndexMinMax.y);

        // Runs at least once. With loop set it never ends by itself, only through StopAtis. The
        // transmission is rebuilt each pass, so a regenerated ATIS is read on the next pass. The
        // pause follows every reading, including the last.
        do
        {
            SpeechTransmission transmission = new SpeechTransmission(new TextSpeakPhrase(airport.atis.text, airport.atis.speak),
                SpeechTransmission.TransmissionType.ATC, character, speaker, UI.TransmissionLogType.ATC,
                0, worldCoord, 0f, false, null, false, false, "", 0, false, 0, true, 0f);
            yield return speechGenerator.InvokeSpeechAudioAsync(transmission);
            yield return new WaitForSeconds(repeatPauseSeconds);
        }
        while (loop);

        atisRoutine = null;
    }
}
