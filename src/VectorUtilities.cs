/// <summary>
/// Vector helpers imported statically by the VFR scripts.
/// </summary>
public static class VectorUtilities
{
}
