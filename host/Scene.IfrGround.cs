using System;
using System.Collections.Generic;
using System.Globalization;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using GroundServices;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Issue 7: IFR aircraft on the ground built as the traffic code builds them, their calls to the
    /// controllers as the traffic states submit them, the player's plan flown IFR, and the
    /// ground-services add-on (stubs/GSX) that takes the pushback.
    /// </summary>
    public partial class Scene
    {
        public GSX Gsx { get; private set; }
        public readonly Dictionary<string, Aircraft> IfrTraffic = new Dictionary<string, Aircraft>(StringComparer.OrdinalIgnoreCase);

        partial void BuildIfrGround();

        partial void BuildIfrGround()
        {
            GroundServicesAddon.Start().OnPushbackState += state => Console.WriteLine($"[GSX] pushback {state}");
            Gsx = new GameObject("GSX").AddComponent<GSX>();

            Commands["/gsx"] = ("on|off|done: the GSX departure setting; done: the tug has finished the push", arg =>
            {
                if (arg == "done") GroundServicesAddon.Running.CompletePushback();
                else CommonData.GsxDepartureSetting.SetValue(arg == "on");
            });
            Commands["/ifr"] = ("the player's imported flight plan flown IFR (the import files it VFR)", _ => SetPlayerIfr());
            Commands["/traffic"] = ("CALLSIGN DEP DEST lat lon [TYPE [hdg]]: an IFR departure on the ground, tuned to DEP's ground", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Aircraft aircraft = AddIfrTraffic(p[0], p[1], p[2], double.Parse(p[3], CultureInfo.InvariantCulture), double.Parse(p[4], CultureInfo.InvariantCulture),
                    p.Length > 5 ? p[5] : "JET_NARROW", p.Length > 6 ? float.Parse(p[6], CultureInfo.InvariantCulture) : 0f);
                Console.WriteLine($"[Traffic] {aircraft.AircraftData.CallsignText} at {aircraft.FlightPlan.planDepartureIcao}, runway {aircraft.FlightPlan.planDepartRunway}, on {aircraft.TunedControllerAI?.CommDetails.commNameTitle}");
            });
            Commands["/move"] = ("CALLSIGN lat lon [kt [hold|air]]: where an IFR aircraft is and its ground speed; hold: stopped at its hold short, air: airborne", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Aircraft aircraft = IfrTraffic[p[0]];
                MoveIfrTraffic(aircraft, double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture),
                    p.Length > 3 ? float.Parse(p[3], CultureInfo.InvariantCulture) : 0f);
                aircraft.AircraftStateFlags.isWaitingRunwayHoldShort = p.Length > 4 && p[4] == "hold";
                aircraft.AircraftData.SetIsOnGround(p.Length < 5 || p[4] != "air");
            });
            Commands["/request"] = ("CALLSIGN startup|pushback|taxi|cross|ready: its call to the controller it is tuned to", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                SubmitIfrRequest(IfrTraffic[p[0]], p[1]);
            });
            Commands["/tune"] = ("CALLSIGN mhz: an IFR aircraft's radio", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Aircraft aircraft = IfrTraffic[p[0]];
                aircraft.SetControllerAI(CommonData.OnFrequencyRequestByComm.Invoke(aircraft, p[1]));
            });
        }

        /// <summary>
        /// The player's imported plan flown IFR: its route planned and flagged as IFR traffic's.
        /// </summary>
        public void SetPlayerIfr()
        {
            AircraftStateFlags flags = PlayerAircraft.AircraftStateFlags;
            ControllerAI tuned = PlayerAircraft.TunedControllerAI;
            if (tuned) tuned.UnregisterAircraft(PlayerAircraft);
            flags.isVfr = false;
            flags.isIfr = true;
            flags.hasFlightPlan = true;
            PlayerAircraft.FlightPlan.planFlightRules = "IFR";
            PlanIfrRoute(PlayerAircraft, CommonData.AirportData.ReturnAirportByIcao(PlayerAircraft.FlightPlan.planDepartureIcao),
                CommonData.AirportData.ReturnAirportByIcao(PlayerAircraft.FlightPlan.planDestinationIcao));
            if (tuned) PlayerAircraft.SetControllerAI(tuned);
        }

        /// <summary>
        /// An IFR departure on the ground as the traffic code builds it, registered at its airport
        /// and tuned to the airport's ground frequency.
        /// </summary>
        public Aircraft AddIfrTraffic(string callsign, string departureIcao, string destinationIcao, double latitude, double longitude, string profile, float heading)
        {
            foreach (string icao in new[] { departureIcao, destinationIcao })
            {
                if (!CommonData.AirportData.ReturnHasAirportLoaded(icao)) OnLoadAirport.Invoke(icao, false, "", false, false);
            }
            Airport departure = CommonData.AirportData.ReturnAirportByIcao(departureIcao);
            var go = new GameObject(callsign);
            go.SetActive(false);
            Aircraft aircraft = go.AddComponent<Aircraft>();
            EngineHost.SetField(aircraft, "commonData", CommonData);
            go.SetActive(true);
            aircraft.SetAircraftPerformanceData(CommonData.AircraftPerformance.AircraftPerformanceList.Find(a => a.configId == profile));
            aircraft.AircraftData.SetCallsign(callsign, CommonData);
            aircraft.AircraftData.SetIsOnGround(true);
            aircraft.AircraftData.SetAircraftLength(aircraft.AircraftPerformanceData.isGA ? 8f : 38f);
            aircraft.AircraftData.SetWakeTurbulenceDesignation(aircraft.AircraftPerformanceData.isGA ? AircraftData.WakeDesignation.Light : AircraftData.WakeDesignation.Medium);
            aircraft.AircraftData.SetHeadingTrue(heading);

            FlightPlan plan = aircraft.FlightPlan;
            plan.planCallsign = callsign;
            plan.planFlightRules = "IFR";
            plan.planDepartureIcao = departureIcao;
            plan.planDestinationIcao = destinationIcao;
            plan.planCruiseLevelFeet = "6000";
            plan.planDepartRunway = departure.GetDepartureRunwayForAircraft(aircraft, CommonData.PlayerData);
            if (destinationIcao != departureIcao)
            {
                Airport destination = CommonData.AirportData.ReturnAirportByIcao(destinationIcao);
                plan.planDestRunway = destination.GetArrivalRunwayForAircraft(aircraft);
                PlanIfrRoute(aircraft, departure, destination);
            }
            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;

            MoveIfrTraffic(aircraft, latitude, longitude, 0f);
            departure.airportInstance.RegisterAircraft(aircraft);
            aircraft.SetControllerAI(CommonData.OnFrequencyRequestByComm.Invoke(aircraft, departure.ReturnCommDetailsByFrequency(Frequency.Ground, plan.planDepartRunway).commValue));
            IfrTraffic[callsign] = aircraft;
            return aircraft;
        }

        public void MoveIfrTraffic(Aircraft aircraft, double latitude, double longitude, float knots)
        {
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(new WorldCoordinate(latitude, longitude));
            aircraft.AircraftData.SetGroundSpeedKnots(knots);
        }

        /// <summary>
        /// The aircraft's call as the traffic states submit it: the action's request goes to the
        /// controller it is tuned to.
        /// </summary>
        public void SubmitIfrRequest(Aircraft aircraft, string call)
        {
            PlayerAction action = call switch
            {
                "startup" => new StartupRequestAction(aircraft, CommonData),
                "pushback" => new PushbackRequestAction(aircraft, CommonData),
                "taxi" => new TaxiToRunwayRequestAction(aircraft, CommonData),
                "cross" => new WaitingToCrossRequestAction(aircraft, aircraft.TunedControllerAI, CommonData),
                _ => new TowerDepartureRequestAction(aircraft, CommonData),
            };
            Console.WriteLine($"[{aircraft.AircraftData.CallsignText}] {action.transmission.ReturnRandomPhrase()?.text}");
            aircraft.TunedControllerAI.AddRequest(action.ReturnRequest());
        }
    }
}
