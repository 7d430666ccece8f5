using System;
using Simulator;

/// <summary>
/// Calls into the native SimConnect binding.
/// </summary>
public class SimConnectBindingWrapper
{
    private FlightSimulator simulator;

    public void SetSimulator(FlightSimulator sim)
    {
        simulator = sim;
    }

    // Requests the user aircraft's identity; answers with what the simulator holds (empty when not connected).
    public AircraftIdentity GetAircraftIdentity()
    {
        if (simulator == null) { return default; }
        return new AircraftIdentity { atcType = simulator.AtcType, atcModel = simulator.AtcModel, atcId = simulator.AtcId, title = simulator.Title };
    }

    public int UpdateNativeTrafficState(int simObjectId, ref NativeTrafficAnimState state)
    {
        throw new NotImplementedException("issue 11");
    }
}
