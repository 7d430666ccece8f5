/*
 * Keeps airline records in an asset list and builds a callsign dictionary and a cargo set from
 * them the first time either is needed. Edits made to the list after that are not seen by the
 * lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Airline ICAO codes with their radio callsigns, and which of them fly cargo.
/// </summary>
public class AirlineCodes : ScriptableObject
{
    [Serializable]
    public struct AirlineCode
    {
        public string icao;
        public string callsign;
        public bool isCargo;
    }

    public List<AirlineCode> AirlineCodeList = new List<AirlineCode>();

    private Dictionary<string, string> callsignsByIcao;
    private HashSet<string> cargoIcaos;

    public Dictionary<string, string> CallsignsByIcao
    {
        get
        {
            // Built lazily on first read, together with the cargo set.
            if (callsignsByIcao == null) { BuildLookups(); }
            return callsignsByIcao;
        }
    }

    private void BuildLookups()
    {
        callsignsByIcao = new Dictionary<string, string>();
        cargoIcaos = new HashSet<string>();
        foreach (AirlineCode code in AirlineCodeList)
        {
            // When a designator repeats, the last callsign wins, and it counts as cargo if any of
            // its entries is marked cargo.
            callsignsByIcao[code.icao] = code.callsign;
            if (code.isCargo) { cargoIcaos.Add(code.icao); }
        }
    }

    // Radio callsign of the airline, or empty when unknown.
    public string ReturnTrafficCallsignByIcao(string icao, PlayerData playerData)
    {
        // Both lookups use the default string comparer, so designators must match case exactly.
        return !string.IsNullOrEmpty(icao) && CallsignsByIcao.TryGetValue(icao, out string callsign) ? callsign : string.Empty;
    }

    public bool ReturnIsCargoByIcao(string icao, string registration)
    {
        if (cargoIcaos == null) { BuildLookups(); }
        return !string.IsNullOrEmpty(icao) && cargoIcaos.Contains(icao);
    }
}
