/*
 * Flies the player through IFR scenes on the shipped Bournemouth to Southampton sample plan and
 * checks what the controllers answer. Each test drives the scene with typed radio phrases, menu
 * picks and host commands such as /place (latitude, longitude, altitude, heading) and /com1, then
 * asserts on the said transcript or the player's state flags. The helpers build on one another:
 * Fly imports the plan and starts IFR, Departure runs it from the taxi call to the radar check-in,
 * and Approach places it airborne near Southampton and checks in. The last three tests call the
 * datalink, the vector calculator and the wind estimator directly rather than through radio calls.
 */
using System;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using Host;
using UnityEngine;
using VectorInstructions;
using Xunit;

namespace Program.Tests
{
    /// <summary>IFR flights in the air, flown by the player on its plan flown IFR: departure, approach, go-around, landing and taxi in, ATIS cycles, datalink, vectors.</summary>
    public class IfrAirTests : SceneTest
    {
        /// <summary>
        /// MetarService.DataFile is a static field that lives across tests in the process, so it is
        /// put back to the shipped metar.txt after each one; the datalink session is ended before
        /// the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            scene.Cpdlc.Logoff();
            base.Dispose();
            WebServices.MetarService.DataFile = Path.Combine(WebServices.WebServicesHost.DataPath, "metar.txt");
        }

        /// <summary>
        /// Read by the altitude, go-around and datalink assertions.
        /// </summary>
        AircraftStateFlags Flags => scene.PlayerAircraft.AircraftStateFlags;

        /// <summary>
        /// Null until a controller has spoken; assertions on it see only the latest reply, not
        /// earlier ones.
        /// </summary>
        string LastAtc => said.LastOrDefault(s => s.StartsWith("ATC"));

        // Steps until the controller has said the phrase (or a minute has passed).
        void RunUntilSaid(string phrase) => RunUntil(() => said.Contains("ATC: " + phrase));

        // The sample plan imported (EGHI's wind given), flown IFR; with a phase, taken up airborne in that phase.
        void Fly(string eghiWind = null, string phase = "")
        {
            // The wind sits in the METAR's wind group, e.g. "02010KT" is 020 degrees at 10 knots,
            // and the approach tests then expect runway 02; with null no METAR is fed and the
            // landing test is given runway 20 and wind 210.
            if (eghiWind != null) scene.Input.Handle($"/metar EGHI EGHI 141050Z {eghiWind} 9999 SCT030 12/07 Q1015");
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            RunUntilImported();
            // The phase is appended as is, so the default sends "/ifr " with nothing after it;
            // Approach passes "3" and the STAR test "1".
            Call("/ifr " + phase, 1f);
        }

        // Just airborne off runway 26 at Bournemouth, checked in with the departure radar.
        void Departure()
        {
            Fly();
            // The order matters: taxi call and readback, moved to the runway, tower tuned,
            // departure called and the takeoff picked, then placed airborne at 1,500 ft heading
            // 260 and checked in on the radar frequency.
            foreach (string line in new[] { "Bournemouth ground, G-BXYZ, request taxi", "/menu Taxi Readback", "/place 50.782224 -1.826816", "/com1 125.605", "Bournemouth tower, G-BXYZ, ready for departure", "/menu Takeoff",
                "/place 50.783 -1.850 1500 260", "/com1 119.480", "Bournemouth radar, G-BXYZ, with you" })
                Call(line);
        }

        // On the approach to runway 02 at Southampton (wind 020), tuned to the controller at mhz, checked in.
        void Approach(double lat, double lon, float altitude, string mhz)
        {
            Fly("02010KT", "3");
            // Invariant formatting keeps a decimal point in the coordinates whatever the current
            // culture; heading 20 points the aircraft along runway 02.
            Call(FormattableString.Invariant($"/place {lat} {lon} {altitude} 20"), 1f);
            Call("/com1 " + mhz, 2f);
            Call("/menu Check In", 8f);
        }

        [Fact]
        public void DepartureIsGivenRadarContactAndTheClimb()
        {
            Departure();
            Assert.Contains("ATC: G-BXYZ, Bournemouth Tower, wind 260 degrees, 12 knots, fly heading 060, runway 26, cleared for takeoff.", said);
            // The climb: the cruise level or the altitude already given, the higher.
            var climb = System.Text.RegularExpressions.Regex.Match(LastAtc, @"^ATC: G-BXYZ, Bournemouth Radar, radar contact, climb to (\d),(\d00)\.$");
            Assert.True(climb.Success, LastAtc);
            // Joins the two groups back into feet: "climb to 2,500." gives "2" and "500", 2500,
            // which must match the assigned altitude; the pattern accepts only one thousands digit
            // and whole hundreds.
            Assert.Equal(int.Parse(climb.Groups[1].Value + climb.Groups[2].Value), Flags.assignedAltitude);
        }

        [Fact]
        public void GoAroundOnTheApproachFrequencyGetsTheMissedApproach()
        {
            // At 4,000 ft on the Solent Radar frequency, away from the tower.
            Approach(50.865, -1.6, 4000, "120.230");
            // "with you, information A" names the current letter: no reminder of it.
            Assert.Equal("ATC: G-BXYZ, Southampton Solent Radar, expect ILS approach runway 02, QNH 1015.", LastAtc);
            Call("/menu Readback");
            // The radar's answer gives the climb to 3,000 and the vectors, and the go-around must
            // also be set in the flags.
            Call("Solent radar, G-BXYZ, going around", 12f);
            Assert.Contains("ATC: G-BXYZ, roger, climb to 3,000, expect vectors for the ILS approach runway 02.", said);
            Assert.True(Flags.isGoingAround);
        }

        [Fact]
        public void GoAroundOnTheTowerIsAnsweredAndHandedBackToApproachThenVectored()
        {
            // Close in at 1,800 ft on the tower frequency, so the check-in is answered with the
            // landing clearance.
            Approach(50.88, -1.39, 1800, "118.205");
            Assert.Equal("ATC: G-BXYZ, surface wind 020 degrees, 10 knots, runway 02, cleared to land.", LastAtc);
            Call("/menu Readback");
            Call("/menu Going Around", 12f);
            Assert.Equal("ATC: G-BXYZ, roger, climb to 3,000, expect vectors for the ILS approach runway 02.", LastAtc);
            Call("/menu Readback");
            // The handoff back to the radar comes unprompted, so the test steps until it is
            // spoken; its frequency is said as 120.23 and tuned as 120.230.
            RunUntilSaid("G-BXYZ, contact Solent Radar 120.23.");
            Assert.Equal("ATC: G-BXYZ, contact Solent Radar 120.23.", LastAtc);
            Call("/menu Readback");
            Call("/com1 120.230", 2f);
            Call("/menu Check In", 8f);
            Assert.Equal("ATC: G-BXYZ, Southampton Solent Radar, radar contact, climb to 3,000, expect vectors for the ILS approach runway 02.", LastAtc);
            Call("/menu Readback");

            // Flown over the go-around fixes, the leg from the second to the third on the controller's heading.
            var fixes = scene.PlayerAircraft.FlightPlan.goAround.Waypoints;
            // Needs at least three go-around fixes: each of the first two is a /place onto fix i
            // heading towards fix i+1, so the aircraft sits on the leg from the second fix to the
            // third when the controller turns it.
            for (int i = 0; i < 2; i++)
            {
                WorldCoordinate at = fixes[i].worldPos.worldCoord;
                float heading = TransformUtilities.WorldCoordBearingBetween(at, fixes[i + 1].worldPos.worldCoord);
                Call(FormattableString.Invariant($"/place {at.latitude} {at.longitude} 3000 {heading}"), 8f);
            }
            // Only the start is checked, since the heading given depends on where the aircraft was
            // placed.
            Assert.Contains(said, s => s.StartsWith("ATC: G-BXYZ, turn left heading "));
        }

        [Fact]
        public void AutoRespondChecksInOnAHandoffAfterAnEarlierOneWasRetunedAwayBeforeItsCall()
        {
            Fly("02010KT", "3");
            Call("/place 50.865 -1.6 4000 20", 1f);
            Call("/com1 118.205", 2f);
            scene.CommonData.AutoRespond.SetValue(true);
            scene.CommonData.AutoTuneRadio.SetValue(true);
            // Taken while still tuned to the tower, so both handoffs below come from the same
            // controller.
            ControllerAI tower = scene.PlayerAircraft.TunedControllerAI;
            // Cleared so the Assert.Empty below sees only what follows the first handoff.
            said.Clear();
            // Handed to the radar, then retuned to Guard while the check-in waits its second.
            tower.TryAutoTuneRadio(scene.PlayerAircraft, "120.230");
            Run(0.5f);
            // Half a second after the handoff, before the check-in is spoken, the radio is moved
            // to 121.5, and no call follows.
            Call("/com1 121.5", 3f);
            Assert.Empty(said);

            tower.TryAutoTuneRadio(scene.PlayerAircraft, "120.230");
            Run(5f);
            // The second handoff's check-in must be the first thing said, with ATIS letter A, not
            // a call left over from the first.
            Assert.Equal("Player: G-BXYZ, with you, information A.", said.First());
        }

        [Fact]
        public void StarPlanIsFlownToTheIlsClearanceWithoutAnException()
        {
            // Runway 02's STAR begins at the plan's one fix: the program drops that route, as it does traffic's.
            Fly("02010KT", "1");
            FlightPlan plan = scene.PlayerAircraft.FlightPlan;
            Assert.Equal("NORLA1S", plan.plannedStar);
            // The STAR is kept while the plan's route is dropped, so neither the route flag nor
            // its waypoints remain.
            Assert.False(plan.planHasRoute || plan.route.HasWaypoints);
            foreach (string line in new[] { "/place 50.783 -1.850 1500 260", "/com1 119.480", "Bournemouth radar, G-BXYZ, with you", "/menu Readback",
                "/place 50.86 -1.62 4000 60", "/com1 132.605", "London control, G-BXYZ, with you", "/menu Readback", "G-BXYZ, ready for descent" })
                Call(line);
            Assert.Equal("ATC: G-BXYZ, descend via STAR to 3,000, QNH 1015.", LastAtc);
            foreach (string line in new[] { "/menu Readback", "/com1 120.230", "/menu Check In" })
                Call(line);
            Assert.Equal("ATC: G-BXYZ, Southampton Solent Radar, expect ILS approach runway 02, QNH 1015.", LastAtc);
            // Three placements at 3,000 ft on heading 110, stepping towards SOLNT; the direct and
            // ILS clearance is expected after the last.
            foreach (string line in new[] { "/menu Readback", "/place 50.864 -1.598 3000 110", "/place 50.845 -1.53 3000 110", "/place 50.83 -1.47 3000 110" })
                Call(line);
            Assert.Equal("ATC: G-BXYZ, proceed direct SOLNT, cross SOLNT at 3,000, cleared ILS approach runway 02.", LastAtc);
            // A thrown exception would be logged rather than fail the test, so the log is searched
            // for it.
            Assert.DoesNotContain("Exception", log.ToString());
        }

        [Fact]
        public void LandedArrivalVacatesThenTaxisToItsStand()
        {
            Fly(null, "3");
            Call("/place 50.975 -1.34 1000 200", 1f);
            Call("/com1 118.205", 2f);
            Call("/menu Check In", 8f);
            Assert.Equal("ATC: G-BXYZ, surface wind 210 degrees, 10 knots, runway 20, cleared to land.", LastAtc);
            Call("/menu Readback");
            // Placed on the runway after touchdown, which draws the vacate call.
            Call("/place 50.946 -1.3594");
            Assert.Equal("ATC: G-BXYZ, vacate runway 20 when able.", LastAtc);
            Call("Vacating, G-BXYZ");
            RunUntilSaid("G-BXYZ, contact ground 121.78.");
            Assert.Equal("ATC: G-BXYZ, contact ground 121.78.", LastAtc);
            Call("Ground 121.78, G-BXYZ");
            Call("/com1 121.780", 2f);
            Call("Southampton ground, G-BXYZ, request taxi", 8f);
            Assert.StartsWith("ATC: G-BXYZ, taxi to stand 1 via Enter taxiway", LastAtc);
        }

        [Fact]
        public void AltitudeRequestIsAnsweredFromTheCallAndAnUnknownOneIsRefused()
        {
            Departure();
            Call("/menu Readback");
            // The sample plan cruises at 2,500 ft: the radar gives the arrival runway first.
            RunUntilSaid("G-BXYZ, expect runway 20.");
            Call("/menu Readback");
            Call("Bournemouth radar, G-BXYZ, request flight level 80");
            Assert.Equal("ATC: G-BXYZ, climb to FL080.", LastAtc);
            Call("/menu Readback");
            // FL080 is 8,000 ft, flight levels being hundreds of feet.
            Assert.Equal(8000, Flags.assignedAltitude);
            Call("Bournemouth radar, G-BXYZ, request a different altitude");
            // An altitude the call doesn't name is refused and the level just given is kept.
            Assert.Equal("ATC: G-BXYZ, unable, maintain FL080.", LastAtc);
        }

        [Fact]
        public void NewMetarStartsTheNextAtisLetterBroadcastToThePlayer()
        {
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            RunUntilImported();
            Call("/com1 120.23", 3f);
            // The 1150Z report replaces the current one: the letter moves from A to B and the
            // broadcast carries the new QNH, 1013 from the Q1013 group.
            Call("/metar EGHI EGHI 141150Z 21014KT 9999 BKN025 12/08 Q1013", 8f);
            Assert.Equal("B", scene.CommonData.AirportData.ReturnAirportByIcao("EGHI").atisInformationLetter);
            Assert.Contains(said, s => s.StartsWith("ATC: All stations, Southampton information B is now current, QNH 1013"));
        }

        [Fact]
        public void CenterAnswersTheDatalinkRequestByDatalinkUntilWilco()
        {
            Fly();
            Call("/place 50.85 -1.65 12000 60", 1f);
            Call("/com1 132.605", 3f);
            // Logon to an unknown station fails and EGTT is accepted.
            Assert.False(scene.Cpdlc.Logon("XXXX"));
            Assert.True(scene.Cpdlc.Logon("EGTT"));

            scene.Cpdlc.SendRequest("CLIMB TO FL140");
            Run(3f);
            // Exactly one open message, carrying the request's text; accepting it sets the
            // assigned altitude to 14,000.
            Assert.Equal("CLIMB TO FL140", Assert.Single(scene.Cpdlc.OpenMessages).message.text);
            scene.Cpdlc.Respond(true);
            Assert.Equal(14000, Flags.assignedAltitude);

            scene.Cpdlc.SendRequest("CLIMB TO FL160");
            Run(3f);
            // Refusing the second request closes it without changing the altitude.
            scene.Cpdlc.Respond(false);
            Assert.Empty(scene.Cpdlc.OpenMessages);
            Assert.Equal(14000, Flags.assignedAltitude);
        }

        [Fact]
        public void VectorCalculatorFiresOnEntryThenHoldsThroughItsCooldown()
        {
            Departure();
            Aircraft aircraft = scene.PlayerAircraft;
            VectorInstruction vector = aircraft.AircraftStateFlags.currentVectorInstruction;
            VectorInstructionIssued first = vector.VectorCalculator.QueryIssueInstruction(aircraft, scene.CommonData.VectorCalculatorParemeters);
            Assert.Equal("Initial", first.issueReason);
            // The first query after the departure gives an Initial heading in 1 to 360.
            Assert.InRange(first.heading, 1, 360);

            aircraft.AircraftStateFlags.wasInVectorInstruction = true;
            // Once the aircraft is marked as already in a vector instruction, the next query
            // issues nothing.
            Assert.Null(vector.VectorCalculator.QueryIssueInstruction(aircraft, scene.CommonData.VectorCalculatorParemeters));
        }

        [Fact]
        public void WindCorrectionCrabsIntoTheWind()
        {
            // Flying north at 200 kt through the air, drifting east at 20 kt: a west wind.
            var estimator = new WindEstimator(scene.CommonData.WindEstimatorParameters);
            var data = new AircraftData();
            data.SetHeadingTrue(360f);
            data.SetAirSpeedKnots(200f);
            data.SetGroundSpeedKnots(201f);
            for (int i = 0; i < 20; i++)
            {
                // Samples every 10 s for 190 s: latitude advances 200 kt times hours over 60 (one
                // degree of latitude is 60 nm), longitude 20 kt east divided by cos 50 degrees; at
                // i = 1 that is 0.00926 and 0.00144 degrees. Ground speed 201 is about the root of
                // 200 squared plus 20 squared.
                double hours = i * 10 / 3600.0;
                estimator.OnTick(data, new WorldCoordinate(50 + 200 * hours / 60, -1.5 + 20 * hours / 60 / Math.Cos(50 * Math.PI / 180)), i * 10f);
            }
            Assert.True(estimator.HasValidEstimate);
            // An eastward drift means a wind from about 270.
            Assert.InRange(estimator.WindDirectionFrom, 265f, 275f);

            // To hold a northbound track the heading is turned left, into the wind, by about asin(20/200).
            (float heading, _) = estimator.ComputeWindCorrectedHeading(360f, 200f);
            // asin(20/200) is 5.7 degrees, giving about 354.3.
            Assert.InRange(heading, 352f, 356f);
            // Eastbound the wind is behind: 20 kt less through the air keeps the same ground speed.
            (_, float airspeed) = estimator.ComputeWindCorrectedHeading(90f, 200f);
            // Heading 090 puts the 270 wind behind, so about 180 kt through the air gives 200 over
            // the ground.
            Assert.InRange(airspeed, 178f, 182f);
        }
    }
}
