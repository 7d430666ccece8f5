using UnityEngine;

public static class GizmoUtilities
{
    // Position raised by an altitude in feet, in Unity units.
    public static Vector3 ReturnGizmoDrawPosition(Vector3 position, float altitudeFeet)
    {
        return position + Vector3.up * ((float)TransformUtilities.FeetToMeters(altitudeFeet) * TransformUtilities.UnitsPerMeter);
    }
}
