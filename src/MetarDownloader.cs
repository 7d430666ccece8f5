/*
 * Listens on an airport event while enabled and starts one coroutine per request. Each run marks
 * the airport as updating and fetches its report. It stores the result trimmed, or "FAILED", and
 * may start a new ATIS cycle. Finally it logs the outcome and clears the updating mark.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Answers an airport's METAR request from the weather web service; "FAILED" when it cannot.
/// </summary>
public class MetarDownloader : MonoBehaviour
{
    /// <summary>
    /// Requests go to this prefix with the airport's ICAO code appended.
    /// </summary>
    public static string MetarServiceUrl = "https://metar.example/metar/";

    [SerializeField] private AirportEvent onDownloadMetarForAirport;

    private void OnEnable()
    {
        onDownloadMetarForAirport.OnEvent += DownloadMetar;
    }

    private void OnDisable()
    {
        onDownloadMetarForAirport.OnEvent -= DownloadMetar;
    }

    private void DownloadMetar(Airport airport)
    {
        StartCoroutine(DownloadMetarAsync(airport));
    }

    private IEnumerator DownloadMetarAsync(Airport airport)
    {
        airport.metarUpdating = true;
        // Kept for comparison; an empty or failed previous value never starts an ATIS cycle, so
        // the first download doesn't.
        string previous = airport.metar;
        using (UnityWebRequest request = UnityWebRequest.Get(MetarServiceUrl + airport.icaoId))
        {
            yield return request.SendWebRequest();
            // Any result other than success stores "FAILED" in place of the previous report.
            airport.metar = request.result == UnityWebRequest.Result.Success ? request.downloadHandler.text.Trim() : "FAILED";
        }
        // A changed observation starts a new ATIS cycle.
        if (!string.IsNullOrEmpty(previous) && previous != "FAILED" && airport.metar != "FAILED" && previous != airport.metar && airport.airportInstance != null)
        {
            airport.airportInstance.NewAtisCycle();
        }
        EventLogger.Log("[METAR] " + airport.icaoId + ": " + airport.metar, true);
        airport.metarUpdating = false;
    }
}
