using UnityEngine;

/// <summary>
/// A runway entry away from the threshold, named by its taxiway, with the runway length left and
/// its hold-short point, the runway entry point of an aircraft that departs from it.
/// </summary>
public class IntersectionDeparturePoint
{
    public string taxiwayIcao;
    public int remainingFeet;
    public Vector3 holdShortPosition;
}
