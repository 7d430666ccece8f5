/*
 * Holds runway threshold and length data for each airport and runway as an asset, loaded from a
 * JSON array at Constants.rawRunwayThresholdLengthsPath. Loading clears the list and appends one
 * entry per JSON record, so running it again replaces the previous contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "BeyondATC/Runway Threshold Lengths Asset")]
public class RunwayThresholdLengths : ScriptableObject
{
    [field: SerializeField]
    public List<RunwayThresholdLengthsData> RunwayThresholdLengthsList { get; private set; } = new List<RunwayThresholdLengthsData>();

    [Serializable]
    public struct RunwayThresholdLengthsData
    {
        public string icaoId;
        public string runwayId;
        public float centerLat;
        public float centerLon;
        public int thresholdLengthFeet;
        public int runwayLengthFeet;
    }

    private void LoadRunwayThresholdLengths()
    {
        RunwayThresholdLengthsList.Clear();

        string allInfo = File.ReadAllText(Constants.rawRunwayThresholdLengthsPath);
        var output = JsonConvert.DeserializeObject<List<RunwayThresholdLengthsJson>>(allInfo);

        // Fields copy across unchanged, except that thresholdLength and runwayLength land in the
        // fields suffixed Feet; the centre coordinates stay single-precision floats.
        foreach (var airportData in output)
        {
            RunwayThresholdLengthsData newData = new RunwayThresholdLengthsData()
            {
                icaoId = airportData.icaoId,
                runwayId = airportData.runwayId,
                centerLat = airportData.centerLat,
                centerLon = airportData.centerLon,
                thresholdLengthFeet = airportData.thresholdLength,
                runwayLengthFeet = airportData.runwayLength
            };

            RunwayThresholdLengthsList.Add(newData);
        }
    }

    private void ClearRunwayThresholdLengths()
    {
        RunwayThresholdLengthsList.Clear();
    }
}

/// <summary>
/// One element of the runway JSON array; Newtonsoft fills these properties from keys of the same
/// names.
/// </summary>
[Serializable]
public class RunwayThresholdLengthsJson
{ 
    public string icaoId { get; set; }
    public string runwayId { get; set; }
    public float centerLat { get; set; }
    public float centerLon { get; set; }
    public int thresholdLength { get; set; }
    public int runwayLength { get; set; }
}
