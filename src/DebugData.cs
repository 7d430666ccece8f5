/*
 * Asset of test settings: its fields are public and read directly. calculatedOps is private, shown
 * as a text area in the inspector and written only through SetCalculatedOps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Editor overrides for testing: forced weather and approach, and a recorded flight to replay.
/// </summary>
public class DebugData : ScriptableObject
{
    /// <summary>
    /// One sample of a recorded flight: latitude and longitude, then the altitude, speed, ground
    /// speed and heading values.
    /// </summary>
    [Serializable]
    public struct LogReplayPoint
    {
        public double lat;
        public double lon;
        public float alt;
        public float spd;
        public float gs;
        public float hdg;
    }

    public string OverideICAO;
    public string WindDirection;
    public string WindSpeed;
    public Airport.ApproachType ForceApproachType = Airport.ApproachType.Undefined;
    public bool ForceAircraftGA;
    public bool ForceDoNotTransferToCenter;
    public bool SkipOffFrequencyMessageDelays;
    public List<LogReplayPoint> logReplayPoints = new List<LogReplayPoint>();

    [SerializeField, TextArea] private string calculatedOps;

    public void SetCalculatedOps(string ops)
    {
        calculatedOps = ops;
    }
}
