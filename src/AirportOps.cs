/*
 * A Unity asset holding one operations entry per airport, found by its ICAO identifier. Each entry
 * has lists of flows, and each flow names the departure and arrival runways that apply within
 * given wind speed, wind direction, time and day bounds and for given aircraft types.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Local operations data per airport: runway flows by wind, time and day, low-wind runways,
/// primary runways and per-runway frequencies.
/// </summary>
[CreateAssetMenu(menuName = "Airport Operations")]
public class AirportOps : ScriptableObject
{
    /// <summary>
    /// The field attribute makes Unity serialize the auto-property's backing field, so the list can
    /// be edited in the inspector.
    /// </summary>
    [field: SerializeField]
    public List<AirportOperations> AirportOperationsList { get; private set; } = new List<AirportOperations>();

    /// <summary>
    /// An empty entry (icao null) when the airport has no operations data: callers read Value unchecked.
    /// </summary>
    public AirportOperations? ReturnOpsByIcao(string icao)
    {
        // List.Find on a struct returns default(AirportOperations) when nothing matches, and that
        // converts to a nullable with a value whose lists are all null.
        return AirportOperationsList.Find(x => x.icao == icao);
    }

    [Serializable]
    public struct AirportOperations
    {
        public string icao;
        public bool forceGates;
        public bool noVectors;
        /// <summary>
        /// This threshold goes with lowWindRunways.
        /// </summary>
        public int lowWindSpeed;
        public List<string> lowWindRunways;
        public List<string> primaryDepartingRunways;
        public List<string> primaryArrivalRunways;
        public List<AirportOperationsFrequency> runwayFrequencies;
        public List<AirportOperationsFlows> runwayFlows;
    }

    [Serializable]
    public struct AirportOperationsFrequency
    {
        /// <summary>
        /// One set of tower, ground, departure and approach frequencies can cover several runway
        /// ids.
        /// </summary>
        public List<string> runwayid;
        public AirportOperationsComm towerComm;
        public AirportOperationsComm groundComm;
        public AirportOperationsComm departureComm;
        public AirportOperationsComm approachComm;
    }

    [Serializable]
    public struct AirportOperationsComm
    {
        public string frequency;
        public string name;
    }

    [Serializable]
    public struct AirportOperationsFlows
    {
        public string name;
        public AirportOperationsRange windSpeed;
        public AirportOperationsRange windDir;
        public AirportOperationsRange timeRange;
        public List<int> dayRange;
        public List<string> departingRunways;
        public List<string> arrivalRunways;
        public List<string> aircraftType;
    }

    [Serializable]
    public struct AirportOperationsRange
    {
        public int min;
        public int max;
    }
}
