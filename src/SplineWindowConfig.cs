/// <summary>
/// Holds two mutable global settings: a spline window length and an arrival trigger multiplier.
/// </summary>
public static class SplineWindowConfig
{
    public static float WindowSeconds = 7200f;

    public static float ArrivalTriggerMultiplier = 1.2f;
}
