using System;
using GroundServices;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The player's plan flown IFR, and the ground-services add-on (stubs/GSX) that takes the pushback.
    /// </summary>
    public partial class Scene
    {
        public GSX Gsx { get; private set; }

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
            Commands["/ifr"] = ("[1|2|3]: the player's imported flight plan flown IFR (the import files it VFR); 1|2|3: the flight taken up airborne, at cruise or on the approach, as the program's flight phase setting takes it up", arg =>
            {
                if (!PlayerAircraft.AircraftStateFlags.hasFlightPlan)
                {
                    Console.WriteLine("Usage: /ifr [1|2|3], after /import");
                    return;
                }
                if (!PlayerAircraft.AircraftStateFlags.isIfr) SetPlayerIfr();
                if (int.TryParse(arg, out int phase)) global::FlightPlanningUtilities.SetFlightPhase(PlayerAircraft, phase, CommonData);
            });
        }

        /// <summary>
        /// The player's imported plan flown IFR (the first commit has no source for a player's IFR plan): the SID and
        /// STAR picked as the traffic manager picks traffic's, toward the route's first and last fix (else the other
        /// airport); the rest planned as the program plans the player's again when its runways change.
        /// </summary>
        public void SetPlayerIfr()
        {
            FlightPlan plan = PlayerAircraft.FlightPlan;
            AircraftStateFlags flags = PlayerAircraft.AircraftStateFlags;
            Airport departure = CommonData.AirportData.ReturnAirportByIcao(plan.planDepartureIcao);
            Airport destination = CommonData.AirportData.ReturnAirportByIcao(plan.planDestinationIcao);
            // The controller files the aircraft as IFR or VFR traffic when it is tuned.
            AICommunicationSystem.ControllerAI tuned = PlayerAircraft.TunedControllerAI;
            if (tuned) tuned.UnregisterAircraft(PlayerAircraft);
            plan.planFlightRules = "IFR";
            flags.isVfr = false;
            flags.isIfr = true;
            Waypoint first = plan.route.ReturnFirstWaypointInPath(false), last = plan.route.ReturnLastWaypointInPath();
            TrafficManager.GenerateSIDFromPosition(PlayerAircraft, first.Equals(Waypoint.invalidWaypoint) ? destination.WorldCoord : first.worldPos.worldCoord);
            TrafficManager.GenerateSTARFromPosition(PlayerAircraft, last.Equals(Waypoint.invalidWaypoint) ? departure.WorldCoord : last.worldPos.worldCoord);
            FlightPlanningUtilities.RegenerateDestinationPlan(destination, PlayerAircraft, CommonData);
            FlightPlanningUtilities.SetupDepartureRegeneration(departure, PlayerAircraft, true);
            flags.SetIfrType(plan);
            if (tuned) PlayerAircraft.SetControllerAI(tuned);
            Console.WriteLine($"[Plan] {plan.planDepartureIcao} {plan.planDepartRunway} {plan.plannedSid} {plan.plannedStar} {plan.approachNameRaw} {plan.planDestinationIcao} {plan.planDestRunway}: " +
                string.Join(" ", plan.ReturnCompletePath().Waypoints.ConvertAll(w => w.nameId)));
        }
    }
}
