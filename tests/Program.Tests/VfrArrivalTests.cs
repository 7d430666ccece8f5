/*
 * Drives the player aircraft through VFR arrivals at three sample airports by typing or picking
 * radio calls and console commands, then checks the tower's latest reply and the aircraft's state
 * flags. Fly imports a plan, waits for the briefing to finish, then places the aircraft airborne
 * and tunes COM1 to the tower. Place then positions it relative to the assigned runway, so it
 * needs both Fly's airport and an assigned runway. Joined and Reported build on Fly in that order,
 * each adding the radio exchange the next step relies on. Arrival injects inbound traffic so the
 * tower holds, sequences or sends the aircraft around.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using AICommunicationSystem.VFR;
using Host;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>VFR arrivals and circuits at EGHI (UK), KCRQ (US) and YSCN (AU), through the tower's tasks.</summary>
    public class VfrArrivalTests : SceneTest
    {
        /// <summary>
        /// The destination airport, set by Fly; Place, Arrival and the circuit queue checks read
        /// it, so they only work after Fly.
        /// </summary>
        Airport airport;

        /// <summary>
        /// The controller the player's radio is tuned to; tests use it to refresh the offered calls
        /// and to switch its region for the join-type checks.
        /// </summary>
        ControllerAI Tower => scene.PlayerAircraft.TunedControllerAI;
        AircraftStateFlags Flags => scene.PlayerAircraft.AircraftStateFlags;
        /// <summary>
        /// The newest transcript line that begins with the ATC prefix and this callsign, so replies
        /// to other traffic are ignored; with no such line it is an empty string rather than null.
        /// </summary>
        string LastAtc => said.LastOrDefault(s => s.StartsWith("ATC: G-BXYZ")) ?? "";

        // The region's sample plan, the aircraft airborne 10 nm out (or milesOut) to the south (or on bearing), COM1 on the tower.
        void Fly(string plan, string tower, float milesOut = 10f, double bearing = 180d)
        {
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, plan));
            // Polls in tenth-second steps until the briefing's end marker reaches the log, giving
            // up after 6000 steps (600 simulated seconds).
            for (int i = 0; i < 6000 && !log.ToString().Contains("FLIGHT INFORMATION END"); i++)
                Run(0.1f);
            Run(1f);
            // The airport is whatever the imported plan names as its destination.
            airport = scene.CommonData.AirportData.ReturnAirportByIcao(scene.PlayerAircraft.FlightPlan.planDestinationIcao);
            // Nautical miles become meters at 1852 per mile: the default 10 nm is 18520 m from the
            // airport reference point, and the default bearing 180 puts the aircraft due south of
            // the field.
            WorldCoordinate at = TransformUtilities.WorldCoordProjectionByBearingMeters(airport.WorldCoord, bearing, milesOut * 1852d);
            // Invariant formatting keeps a dot as the decimal separator on any culture; 2500 and 0
            // are the altitude and heading, in the order Place also uses.
            Call(FormattableString.Invariant($"/place {at.latitude} {at.longitude} 2500 0"), 1f);
            Call("/com1 " + tower, 1f);
        }

        // Where the circuit puts the aircraft: nm along the runway from the landing threshold
        // (negative on the approach), nm to the circuit side, and its heading off the runway's.
        void Place(float along, float side, float altitude, float headingOff = 0f)
        {
            // Throws if Flags.assignedRunway is unset or unknown, so a join clearance or the test
            // itself must assign the runway first.
            RunwayDetails runway = airport.runwaysById[Flags.assignedRunway];
            // Runway heading is taken as the bearing from the landing threshold to the far end, so
            // a positive along moves down the runway in the landing direction.
            float bearing = TransformUtilities.WorldCoordBearingBetween(runway.ReturnLandCoord(), runway.ReturnEndCoord());
            // Any circuit direction other than "left" counts as right; for example, a bearing of
            // 200 with a left circuit gives a side bearing of 110.
            float sideBearing = bearing + (airport.GetCircuitDirection(Flags.assignedRunway) == "left" ? -90f : 90f);
            // A negative along projects back from the threshold on the reciprocal bearing, so -1
            // is one mile out on final and 0.5 is half a mile past the threshold; the distance is
            // always the absolute value.
            WorldCoordinate at = TransformUtilities.WorldCoordProjectionByBearingMeters(runway.ReturnLandCoord(), along < 0 ? bearing + 180f : bearing, Math.Abs(along) * 1852d);
            // Then offsets sideways toward the circuit side; 0.8 puts the aircraft 0.8 nm abeam
            // the runway.
            at = TransformUtilities.WorldCoordProjectionByBearingMeters(at, sideBearing, side * 1852d);
            // An altitude of zero or less leaves out both altitude and heading, which is how the
            // on-ground positions are placed. Otherwise the heading is the runway bearing plus
            // headingOff, kept within 0 to 360: a bearing of 200 with headingOff 180 gives 740 %
            // 360 = 20, and with -90 gives 110.
            string alt = altitude > 0 ? FormattableString.Invariant($" {altitude} {(bearing + headingOff + 360f) % 360f}") : "";
            Call(FormattableString.Invariant($"/place {at.latitude} {at.longitude}{alt}"));
        }

        // Joined through the tower (the region's join calls picked from the toolbar, the clearance read back), then on downwind.
        void Joined(string plan, string tower)
        {
            Fly(plan, tower);
            // Each region uses a different menu sequence for the inbound call. The US plan makes a
            // three-step inbound report, the AU plan includes a readback in its list, and any
            // other plan (the UK one) sends a join request followed by the circuits position
            // report.
            string[] calls = plan switch
            {
                "KCRQ-KCRQ.pln" => new[] { "Report Inbound", "Inbound: Pattern Work", "Position Report" },
                "YSCN-YSCN.pln" => new[] { "Request Join", "Readback" },
                _ => new[] { "Request Join", "Inbound for Circuits" },
            };
            // Each pick runs for 8 seconds, giving the tower time to reply before the next call.
            foreach (string call in calls)
                Call("/menu " + call, 8f);
            // The closing readback of the join clearance; for the AU plan this is the second
            // readback.
            Call("/menu Readback");
            // Half a mile past the threshold, 0.8 nm to the circuit side, at circuit altitude,
            // heading opposite to the runway: the downwind position that the later reports expect.
            Place(0.5f, 0.8f, airport.vfrCircuitAlt, 180f);
        }

        // Downwind reported with the intention (touch and go) and the sequence read back, so the hold listener may act.
        void Reported(string plan, string tower)
        {
            Joined(plan, tower);
            // The downwind report offers a choice of intentions, so the touch-and-go pick must
            // come after it.
            Call("/menu Report Downwind", 1f);
            Call("/menu Downwind: Touch & Go");
            Call("/menu Readback");
        }

        /// <summary>
        /// Puts inbound traffic on final at the given miles from the destination, then runs 12
        /// seconds so the tower can react; tests pass 0 once the hold should end.
        /// </summary>
        void Arrival(float miles) => Call(FormattableString.Invariant($"/arrival BAW12 {airport.icaoId} {miles}"), 12f);

        [Fact]
        public void JoinFromBeyondFiftyMilesIsRejected()
        {
            // 60 nm is past the fifty-mile limit quoted in the expected reply.
            Fly("EGHH-EGHI.pln", "118.205", 60f);
            Call("Southampton Tower, G-BXYZ, request join");
            Assert.Equal("ATC: G-BXYZ, Southampton Tower, you are too far out, call again within fifty miles.", LastAtc);
            // A rejected join leaves the aircraft unannounced to the tower.
            Assert.False(Tower.ReturnAircraftAnnounced(scene.PlayerAircraft));
        }

        [Fact]
        public void UkJoinTakesThePositionReportAndClearsDownwind()
        {
            Fly("EGHH-EGHI.pln", "118.205");
            Call("Southampton Tower, G-BXYZ, request join");
            Assert.StartsWith("ATC: G-BXYZ, Southampton Tower, squawk", LastAtc);
            Call("Cessna 172, 10 miles to the south of Southampton, altitude 2500 feet, inbound for circuits, G-BXYZ", 8f);
            Assert.StartsWith("ATC: G-BXYZ, join left hand downwind, runway 20, ", LastAtc);
            // Reading back the join clearance sets both the clearance and circuit flags and puts
            // the aircraft at position 1 in runway 20's circuit queue.
            Call("Join left hand downwind, runway 20, not above 1000 feet VFR, wilco, G-BXYZ");
            Assert.True(Flags.hasVFRClearance && Flags.lookingForVFRCircuits);
            Assert.Equal(1, airport.airportInstance.CircuitManager.GetQueuePosition(scene.PlayerAircraft, "20"));
        }

        [Fact]
        public void PickedPositionReportIsAnsweredAsTheTypedOne()
        {
            Fly("EGHH-EGHI.pln", "118.205");
            // A menu pick must get the same downwind join reply as the typed position report.
            Call("/menu Request Join");
            Call("/menu Inbound for Circuits", 8f);
            Assert.StartsWith("ATC: G-BXYZ, join left hand downwind, runway 20, ", LastAtc);
            Assert.True(Flags.lookingForVFRCircuits);
        }

        [Fact]
        public void UsInboundCallGetsPatternEntry()
        {
            Fly("KCRQ-KCRQ.pln", "118.6");
            Call("/menu Report Inbound", 1f);
            Call("/menu Inbound: Pattern Work");
            Call("/menu Position Report", 8f);
            Assert.Equal("ATC: G-BXYZ, Palomar Tower, enter left downwind runway 24, report midfield downwind.", LastAtc);
            // In the US the flags are only checked after the pattern entry is read back.
            Call("/menu Readback");
            Assert.True(Flags.hasVFRClearance && Flags.lookingForVFRCircuits);
        }

        [Fact]
        public void AuJoinClearsDownwind()
        {
            Fly("YSCN-YSCN.pln", "120.1");
            Call("Camden Tower, G-BXYZ, request join");
            // 11:00 UTC is 21:00 at Camden's longitude.
            Assert.Equal("ATC: G-BXYZ, good evening Camden Tower, runway 06 in use, pass your message.", LastAtc);
            // The altitude is written in the compact "2500FT" form here.
            Call("Cessna 172, 10 miles to the south of Camden, altitude 2500FT, inbound, G-BXYZ", 8f);
            Assert.StartsWith("ATC: G-BXYZ, join left downwind, runway 06", LastAtc);
        }

        [Fact]
        public void StraightInChangedToOverheadJoinGoesOnToTheCircuitReportsAndALandingClearance()
        {
            // 8 nm on bearing 20 lines up with the approach to runway 20, the case the join-type
            // theory below also classes as straight-in.
            Fly("EGHH-EGHI.pln", "118.205", 8f, 20d);
            Call("Southampton Tower, G-BXYZ, request join");
            Call("/menu Inbound for Circuits", 8f);
            Assert.StartsWith("ATC: G-BXYZ, make straight-in approach, runway 20", LastAtc);
            // Asking for an overhead join replaces the straight-in with an overhead join at 2000
            // feet.
            Call("Request overhead join, G-BXYZ", 8f);
            Assert.StartsWith("ATC: G-BXYZ, join overhead runway 20, altitude 2000 feet VFR", LastAtc);
            Call("/menu Readback");
            // The readback does not record circuit intentions; those come with the later downwind
            // report.
            Assert.False(Flags.hasReportedCircuitIntentions);

            // Overhead, deadside and downwind reports each need a readback before the next one is
            // answered.
            Call("/menu Report Overhead");
            Assert.Equal("ATC: G-BXYZ, report descending deadside.", LastAtc);
            Call("/menu Readback");
            Call("/menu Report Deadside");
            Assert.Equal("ATC: G-BXYZ, join left hand downwind, runway 20, report downwind.", LastAtc);
            Call("/menu Readback");
            // The aircraft is moved onto downwind before the report, because the reply depends on
            // the circuit leg the flags have recorded.
            Place(0.5f, 0.8f, airport.vfrCircuitAlt, 180f);
            Call("/menu Report Downwind", 1f);
            Call("/menu Downwind: Touch & Go");
            Assert.Equal("ATC: G-BXYZ, number one, report final.", LastAtc);
            Call("/menu Readback");
            // One mile out on final at 400 feet, on the runway heading.
            Place(-1f, 0f, 400f);
            Call("/menu Report Final");
            Assert.Equal("ATC: G-BXYZ, surface wind 210 degrees, 10 knots, runway 20, cleared touch and go.", LastAtc);
        }

        [Fact]
        public void DownwindReportFromBaseIsAskedToConfirmPosition()
        {
            Joined("EGHH-EGHI.pln", "118.205");
            // 1.2 nm short of the threshold, 0.8 nm to the side, heading 90 degrees off the
            // runway: the flags record this as base, which contradicts a downwind report.
            Place(-1.2f, 0.8f, 800f, -90f);
            Assert.Equal(CircuitLeg.Base, Flags.lastKnownCircuitLeg);
            Call("/menu Report Downwind", 1f);
            Call("/menu Downwind: Touch & Go");
            Assert.Equal("ATC: G-BXYZ, confirm your position.", LastAtc);
        }

        [Fact]
        public void DownwindReportSequencesBehindCircuitTraffic()
        {
            Joined("EGHH-EGHI.pln", "118.205");
            // A second aircraft is spawned at the airport reference point and named by airframe so
            // the tower can refer to it by that name.
            Aircraft ahead = UnityEngine.Object.Instantiate(scene.AIAircraftPrefab).GetComponent<Aircraft>();
            ahead.transform.position = ahead.WorldPosition.SetPositionToWorldCoord(airport.WorldCoord);
            ahead.AircraftData.SetAirframeName("Piper PA-28");
            // Registration order sets the sequence, so the player, registered second, is number
            // two.
            airport.airportInstance.CircuitManager.RegisterCircuitAircraft(ahead, "20");
            airport.airportInstance.CircuitManager.RegisterCircuitAircraft(scene.PlayerAircraft, "20");
            Call("/menu Report Downwind", 1f);
            Call("/menu Downwind: Touch & Go");
            Assert.Equal("ATC: G-BXYZ, number two, follow the Piper PA-28 on upwind, report final.", LastAtc);

        }

        /// <summary>
        /// The arrival's distance decides the hold: in the UK 3 nm gives an extended downwind and 5
        /// nm an orbit, while AU extends at 5 nm as well.
        /// </summary>
        [Theory]
        [InlineData("EGHH-EGHI.pln", "118.205", 3f, "extend downwind, Airbus A320 on three mile final, I will call your base.")]
        [InlineData("EGHH-EGHI.pln", "118.205", 5f, "orbit right, Airbus A320 on five mile final, report complete.")]
        [InlineData("YSCN-YSCN.pln", "120.1", 5f, "extend downwind, Airbus A320 on five mile final")]
        public void HoldOnDownwindExtendsOrOrbitsForTheArrival(string plan, string tower, float miles, string instruction)
        {
            Reported(plan, tower);
            Arrival(miles);
            Assert.Contains(instruction, LastAtc);
        }

        [Fact]
        public void UsDownwindIsExtendedForTheScheduledArrivalThenClearedOnFinal()
        {
            // The schedule's A320 from San Diego (06:30-06:55) comes in over CRQIA for runway 24.
            scene.Simulator.ZuluTime = scene.Simulator.ZuluTime.Date.AddHours(6).AddMinutes(45);
            // The player is sequenced number one before the scheduled arrival appears.
            Reported("KCRQ-KCRQ.pln", "118.6");
            Assert.Contains("ATC: G-BXYZ, number one, report final.", said);

            // Waits until the extension has been given and the action stack holds a response
            // action, so the readback pick that follows is accepted.
            RunUntil(() => LastAtc.Contains("extend downwind") && scene.CommonData.ActionStack.ResponseActions.Count > 0);
            Assert.StartsWith("ATC: G-BXYZ, extend downwind, Airbus A320 on ", LastAtc);
            Call("/menu Readback");
            // The tower then releases the aircraft with a base turn, which also needs a readback.
            RunUntil(() => LastAtc.Contains("turn base") && scene.CommonData.ActionStack.ResponseActions.Count > 0);
            Call("/menu Readback");
            // The arrival lands and is told to vacate; the runway is the circuit's again.
            RunUntil(() => said.Any(l => l.Contains("vacate runway 24")));
            // Once the runway is vacated, the final report gets the US-style touch-and-go
            // clearance.
            Place(-1f, 0f, 700f);
            Call("/menu Report Final");
            Assert.Equal("ATC: G-BXYZ, wind 230 at 8, runway 24, cleared touch and go.", LastAtc);
        }

        [Fact]
        public void HoldOnBaseWaitsForACloseThreatAndFinalGoesAround()
        {
            Reported("EGHH-EGHI.pln", "118.205");
            // From base, with traffic at 6 nm, the tower must not order an orbit.
            Place(-1.2f, 0.8f, 800f, -90f);
            Arrival(6f);
            Assert.DoesNotContain(said, s => s.Contains("orbit"));

            // Reaching final ahead of that traffic brings a go-around together with a
            // traffic-in-sight request.
            Place(-1f, 0f, 400f);
            Assert.Equal("ATC: G-BXYZ, go around, I say again, go around, Airbus A320 on six mile final, left hand circuit, report downwind. Report traffic in sight.", LastAtc);
            Call("/menu Readback");
            // The go-around clears the recorded intentions, so the new circuit needs a fresh
            // downwind report.
            Assert.True(Flags.isVfrGoAround);
            Assert.False(Flags.hasReportedCircuitIntentions);
        }

        [Fact]
        public void ExtendIsReleasedToBaseAndALongHoldBreaksOut()
        {
            Reported("KCRQ-KCRQ.pln", "118.6");
            Arrival(3f);
            Call("/menu Readback");
            // A 3 nm arrival makes the aircraft extend downwind; moving the arrival to 0 releases
            // it with a base turn.
            Assert.True(Flags.isExtendingDownwind);
            Arrival(0f);
            Assert.Equal("ATC: G-BXYZ, turn base now.", LastAtc);
            Call("/menu Readback");

            // Clears the hold state so that a fresh extension can start.
            Flags.ResetCircuitHoldState();
            Arrival(3f);
            // Waits up to 400 tenth-second steps (40 simulated seconds) for a second extension
            // instruction with a response pending; the first one came before the reset.
            for (int i = 0; i < 400 && !(said.Count(l => l.Contains("extend downwind, Airbus")) == 2 && scene.CommonData.ActionStack.ResponseActions.Count > 0); i++)
                Run(0.1f);
            // After the readback, 125 seconds of extending is long enough for the tower to break
            // the aircraft out of the pattern.
            Call("/menu Readback", 125f);
            Assert.Equal("ATC: G-BXYZ, break out of the pattern, turn right, re-enter downwind, report downwind.", LastAtc);
        }

        [Fact]
        public void LongOrbitGetsTheBusyAdvisory()
        {
            Reported("EGHH-EGHI.pln", "118.205");
            // A 5 nm arrival starts an orbit, which is read back; a second arrival at 2 nm keeps
            // the runway busy.
            Arrival(5f);
            Call("/menu Readback");
            Arrival(2f);
            Place(0.5f, 1.2f, 1000f, 90f);
            // After 185 seconds of holding abeam at 1000 feet, the tower gives the busy-runway
            // advisory.
            Run(185f);
            Assert.Equal("ATC: G-BXYZ, continue orbiting, expect further delay, multiple traffic for the runway.", LastAtc);
        }

        [Fact]
        public void TrafficInSightIsAcknowledged()
        {
            Reported("YSCN-YSCN.pln", "120.1");
            // The flag is set directly and the offered calls are refreshed so that Traffic in
            // Sight shows in the menu; answering it clears the flag.
            Flags.awaitingTrafficInSightReport = true;
            Tower.TryRefreshActions(scene.PlayerAircraft);
            Call("/menu Traffic in Sight");
            Assert.Equal("ATC: G-BXYZ, roger, report final.", LastAtc);
            Assert.False(Flags.awaitingTrafficInSightReport);
        }

        [Fact]
        public void IntentionAndDirectionChangesAreAcknowledged()
        {
            Reported("EGHH-EGHI.pln", "118.205");
            // The refresh makes the intention and circuit-direction calls available.
            Tower.TryRefreshActions(scene.PlayerAircraft);
            Call("/menu Change Intention", 1f);
            Call("/menu Request: Full Stop");
            Assert.Equal("ATC: G-BXYZ, roger, report final, full stop.", LastAtc);
            Call("/menu Readback");
            Call("/menu Request Circuit Direction Change");
            Assert.Equal("ATC: G-BXYZ, roger, right hand circuit, runway 20.", LastAtc);
            // The direction change is kept as an override on the aircraft's flags.
            Assert.Equal("right", Flags.overrideCircuitDirection);
        }

        [Fact]
        public void FinalIsClearedOrToldToContinueAndTheLandingVacatesToGround()
        {
            Reported("EGHH-EGHI.pln", "118.205");
            // With a full-stop intention, the final clearance is to land rather than touch and go.
            Flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            // With traffic inbound at 10 nm, reporting final only gets continue approach.
            Arrival(10f);
            Place(-1f, 0f, 400f);
            Tower.TryRefreshActions(scene.PlayerAircraft);
            Call("/menu Report Final");
            Assert.Equal("ATC: G-BXYZ, continue approach.", LastAtc);
            Call("/menu Readback");

            // Moving the arrival to 0 and waiting 3 seconds lets the tower give the landing
            // clearance without a further call.
            Arrival(0f);
            Run(3f);
            Assert.Equal("ATC: G-BXYZ, surface wind 210 degrees, 10 knots, runway 20, cleared to land.", LastAtc);
            Call("/menu Readback");
            // Short final at 150 feet sets blockedRunwayOnLanding; on the runway at zero altitude
            // sets hasLanded.
            Place(-0.3f, 0f, 150f);
            Assert.True(Flags.blockedRunwayOnLanding);
            Place(0.2f, 0f, 0f);
            Assert.True(Flags.hasLanded);
        }

        [Fact]
        public void PilotGoAroundStartsANewCircuit()
        {
            Reported("YSCN-YSCN.pln", "120.1");
            // Sets the landing flags directly so that the Going Around call is offered.
            Flags.isLandingPhase = Flags.hasReportedFinal = Flags.hasLandingClearance = true;
            Tower.TryRefreshActions(scene.PlayerAircraft);
            Call("/menu Going Around");
            Assert.Equal("ATC: G-BXYZ, roger, make left circuit, report downwind.", LastAtc);
            Call("/menu Readback");
            Assert.True(Flags.isVfrGoAround);
            Assert.False(Flags.isLandingPhase);
        }

        [Fact]
        public void ArrivalTaxiAsksIntentionsThenTaxisForCircuits()
        {
            // Tuned to a frequency other than the tower's; the runway is assigned by hand and the
            // aircraft set down 0.4 nm past the threshold with the landed flags set, so the taxi
            // calls are offered.
            Fly("EGHH-EGHI.pln", "121.78");
            Flags.assignedRunway = "20";
            Place(0.4f, 0f, 0f);
            Flags.isLandingPhase = Flags.hasLanded = true;
            Tower.TryRefreshActions(scene.PlayerAircraft);
            Call("/menu Taxi to Parking");
            Assert.Equal("ATC: G-BXYZ, say intentions, parking or circuits?", LastAtc);
            // Asking for circuits sets the circuit flag and gets a taxi to the holding point.
            Call("Request taxi for circuits, G-BXYZ", 8f);
            Assert.True(Flags.lookingForVFRCircuits);
            Assert.StartsWith("ATC: G-BXYZ, taxi to holding point", LastAtc);
        }

        /// <summary>
        /// Bearing and distance from the field, together with the region, pick the join: bearing 20
        /// at 2 nm is straight-in for runway 20, 110 at 5 nm is downwind, and 290 at 5 nm is
        /// overhead in the UK but downwind in AU.
        /// </summary>
        [Theory]
        [InlineData(20f, 2f, ControllerAI.AIRegion.UK, VFRJoinType.StraightIn)]
        [InlineData(110f, 5f, ControllerAI.AIRegion.UK, VFRJoinType.Downwind)]
        [InlineData(290f, 5f, ControllerAI.AIRegion.UK, VFRJoinType.Overhead)]
        [InlineData(290f, 5f, ControllerAI.AIRegion.AU, VFRJoinType.Downwind)]
        public void JoinTypeFollowsWhereTheAircraftComesFrom(float bearingFromField, float miles, ControllerAI.AIRegion region, VFRJoinType expected)
        {
            Fly("EGHH-EGHI.pln", "118.205");
            Flags.assignedRunway = "20";
            WorldCoordinate at = TransformUtilities.WorldCoordProjectionByBearingMeters(airport.WorldCoord, bearingFromField, miles * 1852d);
            Call(FormattableString.Invariant($"/place {at.latitude} {at.longitude} 2000 0"), 1f);
            // The region is set on the tower itself, so the same UK field is judged under AU rules
            // as well.
            Tower.VFRAIRegion = region;
            // Calls the join chooser directly, with no radio exchange.
            Assert.Equal(expected, VFR_RequestJoinScriptBase.DetermineBestJoinType(scene.PlayerAircraft, airport, Tower));
        }
    }
}
