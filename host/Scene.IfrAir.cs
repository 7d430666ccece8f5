using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Issue 8: IFR aircraft in the air, built with their plan as the traffic code builds it and flown
    /// fix to fix by the host, their calls to the controllers, the player's datalink (CPDLC) and the
    /// weather service's METAR fetched again (a new ATIS cycle).
    /// </summary>
    public partial class Scene
    {
        public CPDLCSystem.CPDLC_Server Cpdlc { get; private set; }
        readonly string metarCopy = Path.Combine(Path.GetTempPath(), "metar-" + Guid.NewGuid().ToString("N") + ".txt");

        partial void BuildIfrAir();

        partial void BuildIfrAir()
        {
            // Each scene starts from the shipped METARs (an earlier scene's /metar may have pointed elsewhere).
            WebServices.MetarService.DataFile = Path.Combine(WebServices.WebServicesHost.DataPath, "metar.txt");
            var cpdlc = new GameObject("CPDLC_Server");
            cpdlc.SetActive(false);
            Cpdlc = cpdlc.AddComponent<CPDLCSystem.CPDLC_Server>();
            EngineHost.SetField(Cpdlc, "commonData", CommonData);
            cpdlc.SetActive(true);

            Commands["/ifrflight"] = ("CALLSIGN DEP DEST [cruise_ft [type]]: an IFR flight (plan as /ifrplan) just airborne from DEP, tuned to its departure/approach", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                FlightPlanningUtilities.StartCoroutine(BuildIfrPlan(p[1], p[2], p.Length > 3 ? p[3] : "9000", p.Length > 4 ? p[4] : "JET_NARROW", aircraft =>
                {
                    Airport[] airports = new[] { p[1], p[2] }.Select(CommonData.AirportData.ReturnAirportByIcao).ToArray();
                    foreach (Airport airport in airports)
                        if (string.IsNullOrEmpty(airport.metar)) OnDownloadMetarForAirport.Invoke(airport);
                    // Airborne once the weather is in, as the flight import waits for it.
                    FlightPlanningUtilities.StartCoroutine(AfterMetars(airports, () =>
                    {
                        TakeOffIfr(aircraft, p[0]);
                        Console.WriteLine($"[Traffic] {p[0]} airborne from {p[1]} runway {aircraft.FlightPlan.planDepartRunway}, on {aircraft.TunedControllerAI?.CommDetails.commNameTitle}; path {string.Join(" ", aircraft.WaypointPath.Waypoints.Select(w => w.nameId))}");
                    }));
                }));
            });
            Commands["/fix"] = ("CALLSIGN FIX [alt_ft [kt]]: an airborne IFR aircraft over a fix of its path, flying on from it", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Aircraft aircraft = IfrTraffic[p[0]];
                if (!FlyToFix(aircraft, p[1], p.Length > 2 ? float.Parse(p[2], CultureInfo.InvariantCulture) : -1f, p.Length > 3 ? float.Parse(p[3], CultureInfo.InvariantCulture) : -1f)) return;
                AircraftData data = aircraft.AircraftData;
                Console.WriteLine($"[Traffic] {p[0]} over {p[1]} at {data.Altitude:F0} ft, heading {data.HeadingTrue:F0}, next {aircraft.WaypointPath.CurrentWaypoint.nameId}, on {aircraft.TunedControllerAI?.CommDetails.commNameTitle}; assigned {aircraft.AircraftStateFlags.assignedAltitude} ft, runway {aircraft.AircraftStateFlags.assignedRunway}");
            });
            Commands["/call"] = ("CALLSIGN withyou|descent|established|fieldinsight|goaround: its call to the controller it is tuned to", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                SubmitIfrAirCall(IfrTraffic[p[0]], p[1]);
            });
            Commands["/cpdlc"] = ("logon CODE|request TEXT|wilco|unable|logoff: the player's datalink (request: an altitude, e.g. CLIMB TO FL140)", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "request": Cpdlc.SendRequest(string.Join(" ", p.Skip(1))); break;
                    case "logon": Console.WriteLine(Cpdlc.Logon(p.Length > 1 ? p[1] : "") ? "[CPDLC] logged on" : "[CPDLC] no center with that logon code"); break;
                    case "logoff": Cpdlc.Logoff(); break;
                    default: Cpdlc.Respond(p[0] == "wilco"); break;
                }
            });
            Commands["/metar"] = ("ICAO [METAR...]: the weather service's METAR (given: the service's new observation), fetched again", arg =>
            {
                string[] p = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                Airport airport = p.Length > 0 ? CommonData.AirportData.ReturnAirportByIcao(p[0].ToUpperInvariant()) : null;
                if (airport == null)
                {
                    Console.WriteLine("Usage: /metar ICAO [METAR...], ICAO an airport loaded (by /import)");
                    return;
                }
                string icao = airport.icaoId;
                if (p.Length > 1)
                {
                    // The service reads a copy of its data file from then on, the shipped one unchanged.
                    string current = WebServices.MetarService.DataFile;
                    if (current != metarCopy) WebServices.MetarService.DataFile = metarCopy;
                    File.WriteAllLines(metarCopy, File.ReadAllLines(current).Where(l => !l.StartsWith(icao + " ")).Append(p[1].StartsWith(icao + " ") ? p[1] : icao + " " + p[1]));
                }
                OnDownloadMetarForAirport.Invoke(airport);
            });
        }

        static System.Collections.IEnumerator AfterMetars(Airport[] airports, Action then)
        {
            while (airports.Any(a => string.IsNullOrEmpty(a.metar) || a.metarUpdating)) yield return null;
            then();
        }

        /// <summary>
        /// The flight just airborne off its departure runway as traffic is once it takes off: its path
        /// assigned, a logic controller to tune its radio, on the departure (or approach) frequency.
        /// </summary>
        public void TakeOffIfr(Aircraft aircraft, string callsign)
        {
            aircraft.gameObject.name = callsign;
            var logic = aircraft.gameObject.AddComponent<TrafficAI.TrafficLogicController>();
            EngineHost.SetField(logic, "aircraft", aircraft);
            EngineHost.SetField(logic, "commonData", CommonData);
            EngineHost.SetField(aircraft, "AILogicController", logic);

            FlightPlan plan = aircraft.FlightPlan;
            plan.planCallsign = callsign;
            plan.planFlightRules = "IFR";
            aircraft.AircraftData.SetCallsign(callsign, CommonData);
            aircraft.AircraftData.SetWakeTurbulenceDesignation(AircraftData.WakeDesignation.Medium);
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.isIfr = true;
            flags.hasFlightPlan = true;
            flags.hasIfrClearance = true;
            flags.hasTakeoffClearance = true;
            flags.assignedRunway = plan.planDepartRunway;
            flags.SetIfrType(plan);
            flags.SetAssignedAltitude(plan.planInitialClimbAltFeet > 0 ? plan.planInitialClimbAltFeet : 6000, false);

            Airport departure = CommonData.AirportData.ReturnAirportByIcao(plan.planDepartureIcao);
            aircraft.AircraftData.SetIsOnGround(false);
            aircraft.AircraftData.SetHeadingTrue((float)departure.runwaysById[plan.planDepartRunway].magneticBearingDegrees);
            global::FlightPlanningUtilities.TryAssignAircraftFlightPath(aircraft, true);
            FlyToFix(aircraft, aircraft.WaypointPath.Waypoints[0].nameId, 1500f, 180f);

            CommDetails comm = departure.ReturnCommDetailsByFrequency(Frequency.Departure, plan.planDepartRunway)
                ?? departure.ReturnCommDetailsByFrequency(Frequency.Approach, plan.planDepartRunway);
            aircraft.SetControllerAI(CommonData.OnFrequencyRequestByComm.Invoke(aircraft, comm.commValue));
            IfrTraffic[callsign] = aircraft;
        }

        /// <summary>
        /// The aircraft over a fix of its path, heading for the next one; altitude and speed unchanged when negative; false when the path has no such fix.
        /// </summary>
        public bool FlyToFix(Aircraft aircraft, string fix, float altitudeFeet, float knots)
        {
            WaypointPath path = aircraft.WaypointPath;
            // Spaces in a fix name may be left out ("GoAround2" for "Go Around 2").
            bool Named(Waypoint w) => string.Equals(w.nameId?.Replace(" ", ""), fix, StringComparison.OrdinalIgnoreCase);
            // The fix ahead on the loaded path, else on the complete path; a fix named twice (the SID's last and the STAR's first) is the later.
            int index = path.Waypoints.FindLastIndex(Named);
            if (index < 0 || index < path.WaypointIndex - 1)
            {
                path.PopulatePath(aircraft.FlightPlan.ReturnCompletePath().Waypoints, true);
                index = path.Waypoints.FindLastIndex(Named);
            }
            if (index < 0)
            {
                Console.WriteLine($"[Traffic] no fix {fix} on the path of {aircraft.FlightPlan.planCallsign}");
                return false;
            }
            Waypoint over = path.Waypoints[index];
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(over.worldPos.worldCoord);
            path.RestoreWaypointIndex(over.instanceId, index);
            path.AdvanceIndex();
            if (!path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
                aircraft.AircraftData.SetHeadingTrue(PositionUtilities.ReturnBearingToPosition(path.CurrentWaypoint.worldPos.Position, aircraft.transform.position));
            if (altitudeFeet >= 0f) aircraft.AircraftData.SetAltitude(altitudeFeet);
            if (knots >= 0f)
            {
                aircraft.AircraftData.SetGroundSpeedKnots(knots);
                aircraft.AircraftData.SetAirSpeedKnots(knots);
            }
            return true;
        }

        /// <summary>
        /// The aircraft's call as the traffic states submit one: said on its frequency, the request handed to the controller.
        /// </summary>
        public void SubmitIfrAirCall(Aircraft aircraft, string call)
        {
            ControllerAI controller = aircraft.TunedControllerAI;
            Airport airport = controller.Airport;
            bool hasAtis = airport != null && airport.hasAtisFrequency && aircraft.AircraftStateFlags.hasDescentInstruction;
            PlayerAction action = call switch
            {
                "withyou" => new GenericWithYouAction(aircraft, CommonData, hasAtis, hasAtis ? airport.atisInformationLetter : string.Empty),
                "descent" => new ReadyDescentAction(aircraft, CommonData),
                "established" => new ReportEstablishedAction(aircraft, CommonData, true),
                "fieldinsight" => new ReportFieldInSightAction(aircraft, CommonData),
                _ => new GoAroundRequestAction(aircraft, CommonData),
            };
            if (call == "goaround") aircraft.AircraftStateFlags.isLandingPhase = false;
            controller.SubmitTrafficCommunication(aircraft, new GenericPlayerAutoScript(aircraft, controller, false, action.transmission.ReturnRandomPhrase()));
            controller.AddRequest(action.ReturnRequest());
        }
    }
}
