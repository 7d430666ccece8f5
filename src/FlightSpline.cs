using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

/// <summary>
/// A generated flight path spline with the world coordinate its local frame is anchored to and
/// the progress (SplineT) of the aircraft flying it.
/// </summary>
public class FlightSpline
{
    private SplineContainer container;
    private SplineContainerPool pool;

    public bool IsEmpty => container == null;
    public float SplineT { get; private set; }
    public float SplineLength { get; private set; }
    public WorldCoordinate AnchorCoord { get; private set; }
    public bool ContainsArrival { get; private set; }
    public IReadOnlyList<string> WaypointIDs { get; private set; } = new string[0];
    public Spline Spline => container?.Spline;

    public FlightSpline()
    {
    }

    public FlightSpline(FlightSplineGenerator.FlightSplineData data)
    {
        Initialize(data);
    }

    public void Initialize(FlightSplineGenerator.FlightSplineData data)
    {
        if (container != null && container != data.container) { ReleaseContainer(); }

        container = data.container;
        pool = data.pool;
        AnchorCoord = data.anchorCoord;
        ContainsArrival = data.containsArrival;
        WaypointIDs = data.waypointIds ?? new string[0];
        SplineT = 0f;
        SplineLength = container != null ? container.Spline.GetLength() : 0f;
    }

    public void Clear()
    {
        ReleaseContainer();
        SplineT = 0f;
        SplineLength = 0f;
        WaypointIDs = new string[0];
        ContainsArrival = false;
    }

    private void ReleaseContainer()
    {
        if (container == null) { return; }
        if (pool != null) { pool.Release(container); }
        else { Object.Destroy(container.gameObject); }
        container = null;
        pool = null;
    }

    // Offset from the local frame anchored at anchor to this spline's frame.
    private Vector3 FrameOffset(WorldCoordinate anchor)
    {
        return TransformUtilities.TransformCoord(anchor, AnchorCoord);
    }

    /// <summary>
    /// Moves SplineT to the spline point nearest position (given in the frame anchored at
    /// anchor) and returns that point in the same frame.
    /// </summary>
    public Vector3 SetSplineTFromPosition(WorldCoordinate anchor, Vector3 position, out float distance)
    {
        Vector3 offset = FrameOffset(anchor);
        Vector3 local = position + offset;
        distance = SplineUtility.GetNearestPoint(container.Spline, (float3)local, out float3 nearest, out float t);
        SplineT = t;
        return (Vector3)nearest - offset;
    }

    public void SetSplineT(float t)
    {
        SplineT = Mathf.Clamp01(t);
    }

    // Position, tangent and up at SplineT, in the frame anchored at anchor.
    public void EvaluatePosition(WorldCoordinate anchor, out Vector3 position, out Vector3 tangent, out Vector3 up)
    {
        SplineUtility.Evaluate(container.Spline, SplineT, out float3 p, out float3 tan, out float3 u);
        position = (Vector3)p - FrameOffset(anchor);
        tangent = tan;
        up = u;
    }
}
