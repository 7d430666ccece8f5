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

    // Pushes an AI aircraft's animation state; 0 when taken, -1 when the object is gone.
    public int UpdateNativeTrafficState(int simObjectId, ref NativeTrafficAnimState state)
    {
        if (simulator == null || !simulator.Objects.TryGetValue(simObjectId, out SimObject simObject)) { return -1; }
        simObject.Flaps = state.flapsLeft;
        simObject.Spoilers = state.spoilersLeft;
        simObject.N1 = state.n1_1;
        simObject.Throttle = state.thr1;
        simObject.EnginesOn = state.eng1Combustion != 0;
        simObject.Lights["nav"] = state.lightNav != 0;
        simObject.Lights["beacon"] = state.lightBeacon != 0;
        simObject.Lights["landing"] = state.lightLanding != 0;
        simObject.Lights["taxi"] = state.lightTaxi != 0;
        simObject.Lights["strobe"] = state.lightStrobe != 0;
        return 0;
    }

    // The titles of the AI models installed in the simulator.
    public System.Collections.Generic.List<SimObject.Model> EnumerateTrafficModels()
    {
        return simulator == null ? new System.Collections.Generic.List<SimObject.Model>() : simulator.Models;
    }

    public int CreateObject(string title, string livery, WorldCoordinate coord, float altitudeFeet, float heading, bool onGround)
    {
        return simulator == null ? -1 : simulator.CreateObject(title, livery, coord.latitude, coord.longitude, altitudeFeet, heading, onGround);
    }

    public void SetObjectPosition(int objectId, WorldCoordinate coord, float altitudeFeet, float heading, bool onGround)
    {
        if (simulator != null && simulator.Objects.TryGetValue(objectId, out SimObject simObject)) { simObject.SetPosition(coord.latitude, coord.longitude, altitudeFeet, heading, onGround); }
    }

    // Sets a named state on the object (pushback, taxi, line-up, force altitude...).
    public void SetObjectState(int objectId, string state)
    {
        if (simulator != null && simulator.Objects.TryGetValue(objectId, out SimObject simObject)) { simObject.State = state; }
    }

    public void RemoveObject(int objectId)
    {
        simulator?.RemoveObject(objectId);
    }
}
