using System.Runtime.InteropServices;

/// <summary>
/// Animation state of one traffic aircraft, passed to native code in a single call.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeTrafficAnimState
{
    public float flapsLeft, flapsRight, slatsLeft, slatsRight, spoilersLeft, spoilersRight;
    public float n1_1, n1_2, n1_3, n1_4;
    public float n2_1, n2_2, n2_3, n2_4;
    public float thr1, thr2, thr3, thr4;
    public int lightNav, lightBeacon, lightLanding, lightTaxi, lightStrobe;
    public int eng1Combustion, eng2Combustion, eng3Combustion, eng4Combustion;
    public float jetThrust1, jetThrust2, jetThrust3, jetThrust4;
}
