/*
 * Loads airports on request. LoadAirport listens to the load event while the component is enabled
 * and skips airports already loaded. It reads the airport with ReturnAirportFromDatabase, creates
 * its instance, runs the airport's setup steps and syncs the instance, then registers the airport
 * in the shared collections. ReturnAirportFromDatabase opens one connection and runs parameterised
 * queries for the airport row, runways, parking, comms, taxi points and paths, and procedure legs,
 * attaching each result to the airport object. ReadProcedures groups the ordered legs into
 * approaches, SIDs and STARs, and ReturnBiasMeters refines each parking spot's offset from the
 * airport.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Pathing;
using UnityEngine;

/// <summary>
/// Answers LoadAirportEvent: reads the airport from the nav database, creates its AirportInstance
/// (pathing, runways, gates) and adds it to the loaded airports.
/// </summary>
public class AirportLoader : MonoBehaviour
{
    [SerializeField]
    private CommonData commonData;
    [SerializeField]
    private LoadAirportEvent onLoadAirport;
    [SerializeField]
    private AirportInstance airportInstancePrefab;

    private void OnEnable()
    {
        // Paired with the removal in OnDisable, so a disabled loader stops answering and
        // re-enabling it does not subscribe twice.
        onLoadAirport.OnEvent += LoadAirport;
    }

    private void OnDisable()
    {
        onLoadAirport.OnEvent -= LoadAirport;
    }

    public void LoadAirport(string icao, bool isTraffic, string sceneryCode, bool background, bool isDestination)
    {
        // Each airport is loaded once: a second request for the same designator returns before any
        // database work.
        if (commonData.AirportData.ReturnHasAirportLoaded(icao))
        {
            return;
        }

        Airport airport = ReturnAirportFromDatabase(icao);
        // When the designator has no airport row, the error is logged and nothing is instantiated.
        if (airport == null)
        {
            EventLogger.LogError("Airport " + icao + " is not in the nav database");
            return;
        }

        // The instance is created before setup so that every gate can hold a link back to it.
        AirportInstance airportInstance = Instantiate(airportInstancePrefab);
        airportInstance.name = icao;
        airport.gates.ForEach(gate => gate.airportInstance = airportInstance);
        // These setup steps all run in this order before SyncAirport, so the instance is synced
        // with runways, circuit directions and the pruned frequency list already in place.
        airport.SetAreaCodeAndRegion();
        airport.DefineRunwaysById();
        airport.SetExtraRunwayDetails(commonData);
        airport.ComputeCircuitDirections();
        airport.PruneFrequenciesNotTunable();
        airport.PruneDuplicateFrequencies();
        airport.SetPreferredFrequencies();
        // The ATIS letter and time of the airport's information cycle (index 0: Alpha, from now, until an update advances it).
        airport.atisInformationLetter = commonData.PhoneticAlphabet.AlphabetData[airport.atisInformationIndex].letter;
        airport.atisInformationPhonetic = commonData.PhoneticAlphabet.AlphabetData[airport.atisInformationIndex].code;
        // Example: a simZuluSecondsOfDay of 49500 gives "13:45". The hh format keeps only the
        // hours part of the span.
        airport.atisInformationTime = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
        airportInstance.SyncAirport(airport, commonData);
        // The airport is registered only after syncing, in both the list and the designator map;
        // the map key is the designator exactly as passed in.
        commonData.AirportData.Airports.Add(airport);
        commonData.AirportData.AirportsByIcao[icao] = airport;
        EventLogger.Log($"[AirportLoader] {icao} {airport.name}: {airport.runways.Count} runway ends, {airport.gates.Count} gates, {airport.comms.Count} comms, {airport.rawTaxiPoints.Count} taxi points", false);
    }

    /// <summary>
    /// The airport as the nav database holds it, or null when it is not there.
    /// </summary>
    public static Airport ReturnAirportFromDatabase(string icao)
    {
        // Stays null unless the airport query returns a row. If several rows come back, the last
        // one written wins.
        Airport airport = null;
        // One parameter set serves every query below, each filtering on the same designator.
        Dictionary<string, object> parameters = new Dictionary<string, object> { { "$icao", icao } };
        using (DatabaseConnection connection = new DatabaseConnection())
        {
            connection.ExecuteQuery("SELECT name, laty, lonx, altitude, mag_var, transition_level FROM airport WHERE ident = $icao", record =>
            {
                // magneticDeclination is the same mag_var value rounded to whole degrees, so -2.6
                // gives -3.
                airport = new Airport
                {
                    icaoId = icao,
                    name = record.GetString(0),
                    latitude = record.GetDouble(1),
                    longitude = record.GetDouble(2),
                    elevationFeet = record.GetInt32(3),
                    magneticVariation = record.GetFloat(4),
                    magneticDeclination = Mathf.RoundToInt(record.GetFloat(4)),
                    transitionLevel = record.GetInt32(5),
                    gates = new List<GateDetails>(),
                    runways = new List<RunwayDetails>(),
                    approaches = new List<Approach>(),
                    sids = new List<Sid>(),
                    stars = new List<Star>(),
                    comms = new List<CommDetails>(),
                    rawTaxiPoints = new List<TaxiPointRaw>()
                };
            }, parameters);
            // Without an airport row the remaining queries are skipped, and the using block still
            // disposes the connection.
            if (airport == null)
            {
                return null;
            }

            // Read once and used as the origin for every parking offset.
            WorldCoordinate airportCoord = airport.WorldCoord;
            connection.ExecuteQuery("SELECT name, reverse_name, heading, length, width, surface, laty, lonx, center_laty, center_lonx, altitude FROM runway WHERE airport_ident = $icao", record =>
            {
                // isPaved is true for any surface text other than exactly "GRASS".
                airport.runways.Add(new RunwayDetails
                {
                    runwayIdentifier = record.GetString(0),
                    reverseRunwayIdentifier = record.GetString(1),
                    magneticBearingDegrees = record.GetDouble(2),
                    lengthFeet = record.GetInt32(3),
                    widthFeet = record.GetInt32(4),
                    isPaved = record.GetString(5) != "GRASS",
                    latitudeStart = record.GetDouble(6),
                    longitudeStart = record.GetDouble(7),
                    latitudeCenter = record.GetDouble(8),
                    longitudeCenter = record.GetDouble(9),
                    altitudeStart = record.GetInt32(10)
                });
            }, parameters);
            connection.ExecuteQuery("SELECT name, number, suffix, type, radius, heading, laty, lonx, airline_codes FROM parking WHERE airport_ident = $icao", record =>
            {
                // Each parking spot keeps both its coordinate and its refined east/north offset
                // from the airport.
                WorldCoordinate coord = new WorldCoordinate(record.GetDouble(6), record.GetDouble(7));
                Vector3 bias = ReturnBiasMeters(coord, airportCoord);
                // A parking type that does not parse (case-insensitively) becomes GateType.None,
                // and such spots are counted in neither total below.
                GateDetails gate = new GateDetails
                {
                    gateName = record.GetString(0),
                    gateNumber = record.GetInt32(1),
                    gateSuffix = record.GetString(2),
                    gateType = Enum.TryParse(record.GetString(3), true, out GateDetails.GateType type) ? type : GateDetails.GateType.None,
                    radius = record.GetFloat(4),
                    heading = record.GetFloat(5),
                    WorldCoord = coord,
                    BiasX = bias.x,
                    BiasZ = bias.z
                };
                // airline_codes is split on commas with empty entries dropped, so an empty value
                // gives no codes and "AAA,,BBB" gives AAA and BBB.
                gate.AllowedAirlineCodes.AddRange(record.GetString(8).Split(',', StringSplitOptions.RemoveEmptyEntries));
                airport.gates.Add(gate);
            }, parameters);
            // Gate and Cargo spots count as airline parking; Ramp spots count as GA parking.
            airport.AirlineParkingCount = airport.gates.FindAll(gate => gate.gateType == GateDetails.GateType.Gate || gate.gateType == GateDetails.GateType.Cargo).Count;
            airport.GAParkingCount = airport.gates.FindAll(gate => gate.gateType == GateDetails.GateType.Ramp).Count;
            connection.ExecuteQuery("SELECT type, frequency, name FROM com WHERE airport_ident = $icao", record =>
            {
                // The frequency column goes to the CommDetails constructor. The type column is
                // parsed case-insensitively into the Frequency enum, with unknown types becoming
                // Frequency.None. Name and title start out equal.
                airport.comms.Add(new CommDetails(record.GetString(1))
                {
                    frequency = Enum.TryParse(record.GetString(0), true, out Frequency frequency) ? frequency : Frequency.None,
                    commName = record.GetString(2),
                    commNameTitle = record.GetString(2),
                    runwayIds = new List<string>()
                });
            }, parameters);
            // Indexed by id so the path query can attach connections to points already read. A
            // repeated id keeps only the last point in the map but both points in rawTaxiPoints.
            Dictionary<string, TaxiPointRaw> taxiPoints = new Dictionary<string, TaxiPointRaw>();
            connection.ExecuteQuery("SELECT id, laty, lonx, type, orientation FROM taxi_point WHERE airport_ident = $icao", record =>
            {
                TaxiPointRaw point = new TaxiPointRaw { id = record.GetString(0), latitude = record.GetDouble(1), longitude = record.GetDouble(2), pointType = record.GetInt32(3), orientation = record.GetInt32(4) };
                taxiPoints[point.id] = point;
                airport.rawTaxiPoints.Add(point);
            }, parameters);
            // Runs after the point query. Each path end must be a loaded point id, or the
            // dictionary indexer throws KeyNotFoundException.
            connection.ExecuteQuery("SELECT start_id, end_id, name, type, width FROM taxi_path WHERE airport_ident = $icao", record =>
            {
                string startId = record.GetString(0), endId = record.GetString(1);
                // Each path is added at both ends, so a path from A to B can be taxied from A to B
                // and from B to A with the same name, type and width.
                taxiPoints[startId].connections.Add(new TaxiPointRaw.Connection { endId = endId, name = record.GetString(2), pathType = record.GetInt32(3), widthFeet = record.GetInt32(4) });
                taxiPoints[endId].connections.Add(new TaxiPointRaw.Connection { endId = startId, name = record.GetString(2), pathType = record.GetInt32(3), widthFeet = record.GetInt32(4) });
            }, parameters);
            ReadProcedures(connection, airport, parameters);
        }

        return airport;
    }

    /// <summary>
    /// Relies on the ORDER BY: rows for one procedure, runway and transition arrive together and in
    /// seq order, so appending keeps the legs in flying order. Each row finds or creates its
    /// procedure and transition by its grouping keys.
    /// </summary>
    private static void ReadProcedures(DatabaseConnection connection, Airport airport, Dictionary<string, object> parameters)
    {
        connection.ExecuteQuery("SELECT type, name, runway, transition, approach_type, fix_ident, laty, lonx, fix_role, alt_restriction, alt1, alt2, speed FROM procedure_leg WHERE airport_ident = $icao ORDER BY type, name, runway, transition, seq", record =>
        {
            string type = record.GetString(0), name = record.GetString(1), runway = record.GetString(2), transition = record.GetString(3);
            ApproachLeg leg = new ApproachLeg { fixICAO = record.GetString(5), fixLatitude = record.GetDouble(6), fixLongitude = record.GetDouble(7), legType = record.GetString(8),
                fixRole = record.GetString(8), altitudeRestriction = record.GetString(9), altitude1 = record.GetInt32(10), altitude2 = record.GetInt32(11), speedLimit = record.GetInt32(12) };
            // Approaches are grouped by runway and approach type.
            if (type == "APPROACH")
            {
                Approach approach = airport.approaches.Find(a => a.runwayIdentifier == runway && a.approachType == record.GetString(4));
                if (approach == null)
                {
                    approach = new Approach { runwayIdentifier = runway, approachType = record.GetString(4), approachSuffix = string.Empty };
                    airport.approaches.Add(approach);
                }

                // Rows with a transition go to that named approach transition; the rest form the
                // approach's own leg list.
                if (transition != string.Empty)
                {
                    ReturnTransition(approach.approachTransitions, transition).legs.Add(leg);
                }
                else
                {
                    approach.legs.Add(leg);
                }

                return;
            }

            List<RunwayTransition> runwayTransitions;
            List<EnrouteTransition> enrouteTransitions;
            List<ApproachLeg> commonLegs = null;
            // Only the exact type "SID" builds a SID; every other non-approach type is treated as
            // a STAR.
            if (type == "SID")
            {
                Sid sid = airport.sids.Find(s => s.name == name);
                if (sid == null)
                {
                    sid = new Sid { name = name };
                    airport.sids.Add(sid);
                }

                runwayTransitions = sid.runwayTransitions;
                enrouteTransitions = sid.enrouteTransitions;
            }
            else
            {
                Star star = airport.stars.Find(s => s.name == name);
                if (star == null)
                {
                    star = new Star { name = name };
                    airport.stars.Add(star);
                }

                runwayTransitions = star.runwayTransitions;
                enrouteTransitions = star.enrouteTransitions;
                commonLegs = star.approachLegs;
            }

            // A leg with a runway goes to that runway's transition. Otherwise, a leg with a named
            // transition, or any SID leg, goes to an enroute transition; a SID leg with no
            // transition lands in one named with an empty string. A STAR leg with neither runway
            // nor transition joins the STAR's common approachLegs.
            if (runway != string.Empty)
            {
                RunwayTransition runwayTransition = runwayTransitions.Find(t => t.runwayIdentifier == runway);
                if (runwayTransition == null)
                {
                    runwayTransition = new RunwayTransition { runwayIdentifier = runway };
                    runwayTransitions.Add(runwayTransition);
                }

                runwayTransition.legs.Add(leg);
            }
            else if (transition != string.Empty || commonLegs == null)
            {
                ReturnTransition(enrouteTransitions, transition).legs.Add(leg);
            }
            else
            {
                commonLegs.Add(leg);
            }
        }, parameters);
    }

    /// <summary>
    /// Find-or-create by exact name, so repeated rows for one transition share a single object.
    /// </summary>
    private static EnrouteTransition ReturnTransition(List<EnrouteTransition> transitions, string name)
    {
        EnrouteTransition transition = transitions.Find(t => t.name == name);
        if (transition == null)
        {
            transition = new EnrouteTransition { name = name };
            transitions.Add(transition);
        }

        return transition;
    }

    /// <summary>
    /// Metres east (x) and north (z) of the airport reference point, solved so that the Vincenty
    /// offset taxi points are placed by lands on the coordinate.
    /// </summary>
    public static Vector3 ReturnBiasMeters(WorldCoordinate coord, WorldCoordinate airportCoord)
    {
        // The first estimate is the flat TransformCoord offset converted to metres.
        Vector3 bias = TransformUtilities.TransformCoord(coord, airportCoord) / TransformUtilities.UnitsPerMeter;
        // Runs exactly three passes. Each pass moves from the airport by the current estimate
        // using Vincenty, measures how far the landing point is from the target, and adds that
        // residual. For example, landing 2 m west of the target adds 2 m to x.
        for (int i = 0; i < 3; i++)
        {
            WorldCoordinate reached = SphericalUtilities.CalculateNewPositionLatLongVincenty(airportCoord, bias.z, bias.x);
            bias += TransformUtilities.TransformCoord(coord, reached) / TransformUtilities.UnitsPerMeter;
        }

        return bias;
    }
}
