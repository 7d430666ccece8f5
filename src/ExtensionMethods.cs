/*
 * Integer rounding helpers built on Unity's Mathf, plus a Vector3 copy that replaces chosen
 * components.
 */
using UnityEngine;

public static class ExtensionMethods
{
    public static int RoundToNearestFive(this int value)
    {
        return Mathf.RoundToInt(value / 5f) * 5;
    }

    public static int RoundToNearestTen(this int value)
    {
        // Mathf.RoundToInt sends halves to the even integer, so 25 gives 20 while 35 gives 40.
        return Mathf.RoundToInt(value / 10f) * 10;
    }

    public static int RoundUpToNearestTen(this int value)
    {
        // Ceiling, so 41 gives 50 and -15 gives -10.
        return Mathf.CeilToInt(value / 10f) * 10;
    }

    public static int RoundToNearestHundred(this int value)
    {
        return Mathf.RoundToInt(value / 100f) * 100;
    }

    public static int RoundToNearestThousand(this int value)
    {
        return Mathf.RoundToInt(value / 1000f) * 1000;
    }

    // Copy of the vector with the given components replaced.
    public static Vector3 ReturnWith(this Vector3 vector, float? x = null, float? y = null, float? z = null)
    {
        // E.g. (1, 2, 3).ReturnWith(y: 0) gives (1, 0, 3); Vector3 is a struct, so the caller's
        // vector is untouched.
        return new Vector3(x ?? vector.x, y ?? vector.y, z ?? vector.z);
    }
}
