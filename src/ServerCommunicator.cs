using System;

/// <summary>
/// The program's SimConnect link to the simulator.
/// </summary>
public class ServerCommunicator : Singleton<ServerCommunicator>
{
    public bool isInitializedDirectSimmconnect;
    public bool loadRawfileOnly;
    public SimConnectBindingWrapper simConnectBindingWrapper = new SimConnectBindingWrapper();

    public bool IsSimConnected { get; private set; }

    public void SetCommFrequency(string comm)
    {
        throw new NotImplementedException("issue 4");
    }
}
