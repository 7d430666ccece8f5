/*
 * Keeps the player aircraft's flight spline in step with the aircraft on a repeating timer. On
 * each tick it re-projects the aircraft onto the current spline. While takeoff clearance is held,
 * it rebuilds the spline through a coroutine when the spline is missing, far off, flagged or
 * stale, and registers the result with the shared FlightSplineDB. Without clearance it takes the
 * spline out of that database. The same FlightSpline instance is reused across rebuilds, so code
 * holding it through the FlightSpline property sees each new path.
 */
using UnityEngine;

public class PlayerAircraftFlightSpline : MonoBehaviour, IAircraftFlightSpline
{
    [SerializeField]
    private PlayerAircraft playerAircraft;

    [SerializeField]
    private float updateInterval;

    [SerializeField]
    private bool showPlayerSplinePosition;

    /// <summary>
    /// Starts at zero, so the very first Update already runs a check.
    /// </summary>
    private float updateTimer;

    private readonly FlightSpline flightSpline = new FlightSpline();
    private Vector3 playerSplinePos = Vector3.zero;
    /// <summary>
    /// The distance reported by SetSplineTFromPosition on the last check; it is refreshed only
    /// while the spline is non-empty.
    /// </summary>
    private float distToSplinePoint;

    public FlightSpline FlightSpline => flightSpline;

    private void Update()
    {
        updateTimer -= Time.deltaTime;
        if (updateTimer < 0)
        {
            updateTimer = updateInterval;
            if (!flightSpline.IsEmpty)
            {
                playerSplinePos = flightSpline.SetSplineTFromPosition(playerAircraft.AnchorCoord, playerAircraft.transform.position, out distToSplinePoint);
            }

            if (playerAircraft.AircraftStateFlags.hasTakeoffClearance)
            {
                // A rebuild happens when no spline is built yet, when the aircraft is more than
                // 200 units from its spline point, when a forced regeneration is flagged, or when
                // the path is reported stale.
                if (flightSpline.IsEmpty || distToSplinePoint > 200 || playerAircraft.AircraftStateFlags.forceSplineRegeneration || FlightSplineGenerator.IsPathStale(flightSpline, playerAircraft))
                {
                    EventLogger.Log($"Rebuilding Player Spline", false);
                    if (!flightSpline.IsEmpty)
                    {
                        // The spline leaves the database before regeneration and is added back
                        // only in the coroutine callback, so it stays unregistered while the new
                        // path is being generated.
                        Singleton<FlightSplineDB>.main.RemoveSpline(flightSpline);
                    }

                    bool hadOldSpline = !flightSpline.IsEmpty;
                    Vector3 preRegenWorldPos = Vector3.zero;
                    Vector3 preOldSplineEval = Vector3.zero;
                    float preOldSplineT = 0f;
                    WorldCoordinate preOldAnchor = default;
                    // The old parameter, anchor and evaluated point are captured now because
                    // Initialize later overwrites this same instance, leaving nothing to compare
                    // against.
                    if (hadOldSpline && Debugging.Performance.InjectionTelemetry.Gate)
                    {
                        preRegenWorldPos = playerAircraft.transform.position;
                        preOldSplineT = flightSpline.SplineT;
                        preOldAnchor = flightSpline.AnchorCoord;
                        flightSpline.EvaluatePosition(playerAircraft.WorldPosition.worldCoord,
                            out preOldSplineEval, out _, out _);
                    }

                    StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(playerAircraft, playerAircraft.AircraftData.Altitude, false, splineData =>
                    {
                        // Runs when the coroutine hands back spline data, possibly frames later,
                        // so the aircraft has usually moved since the snapshot.
                        flightSpline.Initialize(splineData);
                        Singleton<FlightSplineDB>.main.AddSpline(flightSpline);
                        if (hadOldSpline && Debugging.Performance.InjectionTelemetry.Gate)
                        {
                            flightSpline.EvaluatePosition(playerAircraft.WorldPosition.worldCoord,
                                out Vector3 postNewSplineEval, out _, out _);
                            // One local unit counts as 10 meters, so distances are multiplied by
                            // 10 for the log.
                            const float unitsToMeters = 10f;
                            float aircraftToNewSpline = Vector3.Distance(preRegenWorldPos, postNewSplineEval) * unitsToMeters;
                            float oldSplineToNewSpline = Vector3.Distance(preOldSplineEval, postNewSplineEval) * unitsToMeters;
                            WorldCoordinate ac = playerAircraft.WorldPosition.worldCoord;
                            WorldCoordinate newAnchor = flightSpline.AnchorCoord;
                            UnityEngine.Debug.Log(
                                "[SplineRegen] PLAYER"
                                + $"|aircraft->newSpline={aircraftToNewSpline:F1}m"
                                + $"|oldSpline->newSpline={oldSplineToNewSpline:F1}m"
                                + $"|oldT={preOldSplineT:F3}"
                                + $"|acPos=({ac.latitude:F4},{ac.longitude:F4})"
                                + $"|oldAnchor=({preOldAnchor.latitude:F4},{preOldAnchor.longitude:F4})"
                                + $"|newAnchor=({newAnchor.latitude:F4},{newAnchor.longitude:F4})");
                        }
                    }));
                }
            } 
            else
            {
                // Without clearance the spline is only removed from the database; the flightSpline
                // field is not re-initialized here.
                if (!flightSpline.IsEmpty)
                {
                    Singleton<FlightSplineDB>.main.RemoveSpline(flightSpline);
                }
            }
        }
    }
}
