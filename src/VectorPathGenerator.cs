using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the vector legs that join a point to a final course (approach joins, go-arounds) and
/// serves them through CommonData.OnReturnVectorPath. The course ends at 'end' and runs out along
/// 'bearing'; the legs are a downwind (when the start is inside the final point), a base leg and
/// the final. Returned from the end back to the start.
/// </summary>
public class VectorPathGenerator : MonoBehaviour
{
    // Points closer than this (nm) to the one before are dropped.
    private const float minLegNm = 0.5f;

    [SerializeField]
    private CommonData commonData;

    private void OnEnable()
    {
        commonData.OnReturnVectorPath = ReturnVectorPath;
    }

    private void OnDisable()
    {
        if (commonData.OnReturnVectorPath == ReturnVectorPath) { commonData.OnReturnVectorPath = null; }
    }

    public List<Waypoint> ReturnVectorPath(string type, Vector3 start, Vector3 end, int bearing, float finalLegNm, float overFixNm, float baseLegNm, bool forceQuadrant4, bool isApproach)
    {
        start.y = 0f;
        end.y = 0f;
        Vector3 outbound = PositionUtilities.ReturnVectorFromHeading(bearing).normalized;
        Vector3 relative = start - end;
        Vector3 side = Vector3.Cross(Vector3.up, outbound);
        if (Vector3.Dot(relative, side) < 0f) { side = -side; }

        float along = Vector3.Dot(relative, outbound);
        float finalDist = TransformUtilities.NauticalMilesToMeters(Mathf.Max(finalLegNm, overFixNm));
        float baseDist = TransformUtilities.NauticalMilesToMeters(baseLegNm);
        Vector3 finalPoint = end + outbound * finalDist;

        List<Vector3> points = new List<Vector3> { start };
        if (along < finalDist)
        {
            points.Add(end + outbound * along + side * baseDist);
            points.Add(finalPoint + side * baseDist);
        }
        points.Add(finalPoint);
        points.Add(end);

        float minDist = TransformUtilities.NauticalMilesToMeters(minLegNm);
        for (int i = points.Count - 2; i > 0; i--)
        {
            if (Vector3.Distance(points[i], points[i - 1]) < minDist || Vector3.Distance(points[i], points[i + 1]) < minDist) { points.RemoveAt(i); }
        }

        List<Waypoint> waypoints = new List<Waypoint>();
        for (int i = points.Count - 1; i >= 0; i--)
        {
            Waypoint waypoint = new Waypoint(new WorldPosition(points[i], commonData.PlayerData), false);
            waypoint.SetVectorName(type + "_", i + 1);
            waypoint.isVectorBetweenLegs = true;
            waypoint.isApproach = isApproach;
            waypoints.Add(waypoint);
        }
        return waypoints;
    }
}
