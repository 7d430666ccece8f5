using System;

/// <summary>
/// Calls into the native SimConnect binding.
/// </summary>
public class SimConnectBindingWrapper
{
    public AircraftIdentity GetAircraftIdentity()
    {
        throw new NotImplementedException("issue 4");
    }

    public int UpdateNativeTrafficState(int simObjectId, ref NativeTrafficAnimState state)
    {
        throw new NotImplementedException("issue 11");
    }
}
