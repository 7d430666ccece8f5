/*
 * Holds two engine rotation values and latches EngineStarted the first time either value is
 * nonzero; nothing clears the flag afterwards.
 */
using UnityEngine;

[System.Serializable]
public class EngineData
{
    public int Nodal1;
    public int Nodal2;

    public bool EngineStarted { get; private set; }

    public EngineData()
    {
        Nodal1 = 0;
        Nodal2 = 0;
        EngineStarted = false;
    }

    public bool SetEngineRotationData(int nodal1, int nodal2)
    {
        Nodal1 = nodal1;
        Nodal2 = nodal2;
        // Values are stored before this check, so later calls still update them but return false.
        // Example: (0,0) returns false, then (0,5) returns true.
        if(EngineStarted == true)
        {
            return false;
        }
        if (Nodal1 == 0 && Nodal2 == 0)
        {
            return false;
        }
        EngineStarted = true;
        return true;
    }
}
