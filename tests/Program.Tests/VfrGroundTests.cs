/*
 * Takes a VFR aircraft from the ramp through ground taxi, the handoff to tower, the
 * ready-for-departure exchange and takeoff in each region, and checks the controller's replies.
 * Fly sets the identity, ramp position and ground frequency, imports the plan and waits for the
 * import. Say feeds one line, runs the scene and returns only the controller lines produced
 * meanwhile, so each step's reply stands alone. UkAtTower chains the UK ground steps up to tuning
 * the tower; the other regions repeat that chain inline.
 */
using System;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using Host;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>VFR taxi, ground to tower, ready for departure, takeoff and frequency change, per region.</summary>
    public class VfrGroundTests : SceneTest
    {

        // The player on the GA ramp with the region's sample plan imported, COM1 on ground.
        void Fly(string plan, string id, double lat, double lon, string ground)
        {
            // Every setup step goes through the same input handler that typed lines use, in order:
            // identity, ramp position, ground frequency, then the plan import.
            foreach (string line in new[] { $"/identity {id} C172 Cessna", $"/place {lat} {lon}", $"/com1 {ground}", "/import " + Path.Combine(Application.streamingAssetsPath, plan) })
                scene.Input.Handle(line);
            RunUntilImported();
            Run(1f);
        }

        string Say(string line, float seconds = 6f)
        {
            // Counting the transcript first means the result holds only what was said after this
            // line, joined with newlines; an empty string means the controller said nothing.
            int before = said.Count;
            scene.Input.Handle(line);
            Run(seconds);
            return string.Join("\n", said.Skip(before).Where(s => s.StartsWith("ATC")));
        }

        /// <summary>
        /// Each region's sample plan, callsign, ramp coordinates and ground frequency.
        /// </summary>
        void FlyUk() => Fly("EGHH-EGHI.pln", "G-BXYZ", 50.780365, -1.854781, "121.960");
        void FlyUs() => Fly("KCRQ-KCRQ.pln", "N123AB", 33.131146, -117.277478, "121.800");
        void FlyAu() => Fly("YSCN-YSCN.pln", "VH-ABC", -34.037537, 150.689843, "121.900");

        /// <summary>
        /// The region comes from the tuned controller, so it follows whichever airport's frequency
        /// is on COM1.
        /// </summary>
        ControllerAI.AIRegion Region() => scene.PlayerAircraft.TunedControllerAI.VFRAIRegion;

        [Fact]
        public void UkTaxiForCircuitsReadbackAndHandoffToTower()
        {
            FlyUk();
            Assert.Equal(ControllerAI.AIRegion.UK, Region());
            // Either wording of the intentions question is accepted.
            Assert.Matches("G-BXYZ, Bournemouth Ground, (report your intentions|say intentions, circuits or departure)", Say("G-BXYZ request taxi"));
            Assert.Contains("taxi to holding point A, runway 26", Say("G-BXYZ request taxi for circuits"));
            // A correct taxi readback draws no reply.
            Assert.Equal("", Say("Taxi to holding point A, runway 26, via A, G-BXYZ."));
            // Reaching the holding point brings the handoff to tower and sets isReadyForDeparture.
            Assert.Contains("G-BXYZ, contact Bournemouth Tower 125.605", Say("/place 50.782224 -1.826816"));
            Assert.True(scene.PlayerAircraft.AircraftStateFlags.isReadyForDeparture);
        }

        void UkAtTower()
        {
            FlyUk();
            Say("G-BXYZ request taxi");
            Say("G-BXYZ request taxi for circuits");
            Say("Taxi to holding point A, runway 26, via A, G-BXYZ.");
            Say("/place 50.782224 -1.826816");
            // The check-in is said before COM1 is retuned to the tower.
            Say("Bournemouth Tower 125.605, G-BXYZ.", 2f);
            Say("/com1 125.605", 2f);
        }

        [Fact]
        public void UkReadyForDepartureReadbackIsCheckedThenTakeoffAndFrequencyChange()
        {
            UkAtTower();
            Assert.Equal("ATC: G-BXYZ, hold position. After departure runway 26, enter left hand visual circuits, not above 1000 feet VFR, QNH 1015, squawk 7000.",
                Say("G-BXYZ ready for departure"));
            // The squawk left out: asked for again.
            Assert.Contains("squawk 7000", Say("Hold position, runway 26, left hand circuits, not above 1000 feet, G-BXYZ."));
            // The complete readback, squawk included, brings the takeoff clearance.
            string takeoff = Say("Hold position, runway 26, left hand circuits, not above 1000 feet, squawk 7000, G-BXYZ.");
            Assert.Contains("G-BXYZ, Bournemouth Tower, wind 260 degrees, 12 knots, runway 26, cleared for takeoff, left hand circuits.", takeoff);
            Say("Cleared for takeoff runway 26, left hand circuits, G-BXYZ.");
            // Placed airborne at 1500 feet, heading 260.
            Say("/place 50.790000 -1.780000 1500 260");
            // Liftoff rebuilds the offered calls: the first typed one is answered.
            Assert.Contains("cleared to leave the Bournemouth control zone, not above 2000 feet VFR", Say("G-BXYZ, leaving the Bournemouth control zone, request frequency change."));
            // Leaving the control zone clears the VFR clearance flag.
            Assert.False(scene.PlayerAircraft.AircraftStateFlags.hasVFRClearance);
        }

        [Fact]
        public void UsClosedTrafficIsClearedForTakeoffAtOnceAndFrequencyChangeSaysSquawkVfr()
        {
            FlyUs();
            Assert.Equal(ControllerAI.AIRegion.US, Region());
            Say("N123AB request taxi");
            Assert.Contains("N123AB, runway 24 taxi via", Say("N123AB request taxi for closed traffic"));
            Say("Runway 24, taxi via C A, N123AB.");
            Assert.Contains("contact Palomar Tower 118.6", Say("/place 33.130884 -117.272885"));
            // Same handoff as in the UK: check in first, then retune COM1.
            Say("Palomar Tower 118.6, N123AB.", 2f);
            Say("/com1 118.600", 2f);
            Assert.Contains("N123AB, wind 230 at 8, runway 24, cleared for takeoff, make left closed traffic.", Say("N123AB ready for departure"));
            // A readback of the wrong runway and pattern is answered "Negative".
            Assert.Contains("Negative, N123AB, runway 24, cleared for takeoff, make left closed traffic.", Say("Cleared for takeoff runway 6, right closed traffic, N123AB."));
            Say("Cleared for takeoff runway 24, left closed traffic, N123AB.");
            Say("/place 33.140000 -117.300000 1300 240");
            Assert.Contains("N123AB, ", Say("N123AB, request frequency change."));
            // The approval is looked for among the last two transcript lines of any kind, not only
            // the ATC ones.
            Assert.Contains("frequency change approved", string.Join("\n", said.TakeLast(2)));
        }

        [Fact]
        public void UsReadyForDepartureWithArrivalTrafficHoldsShortThenFrequencyChange()
        {
            FlyUs();
            Say("N123AB request taxi");
            Say("N123AB request taxi for closed traffic");
            Say("Runway 24, taxi via C A, N123AB.");
            Say("/place 33.130884 -117.272885");
            Say("Palomar Tower 118.6, N123AB.", 2f);
            Say("/com1 118.600", 2f);
            // Inbound traffic at 1 mile makes the tower hold the departure short of the runway.
            Say("/arrival SKW1 KCRQ 1", 8f);
            Assert.Equal("ATC: N123AB, hold short runway 24. After departure make left closed traffic, at or below 1300, altimeter 3001, squawk 1200.",
                Say("N123AB ready for departure"));
            // The direction left out of the readback: asked for again.
            Assert.Contains("left closed traffic", Say("Holding short runway 24, at or below 1300, altimeter 3001, squawk 1200, N123AB."));
            // The language model's weather gets the altimeter of 30.01 inHg in hectopascals.
            Assert.Equal("1016.26", scene.CommonData.AirportData.AirportsByIcao["KCRQ"].llmMetarData.altimeterConverted);
        }

        // The chosen intersection's hold short ends the route, is where the tower takes over and where the aircraft departs.
        [Fact]
        public void UsIntersectionDepartureTaxisToTheIntersectionAndDepartsFromIt()
        {
            FlyUs();
            Say("N123AB request intersection departure");
            // After an intersection departure request, the taxi request is answered with the
            // intersection on offer.
            Assert.Contains("N123AB, runway 24 intersection departure available from B, ", Say("N123AB request taxi for closed traffic"));
            // The reply gives the runway length available from that intersection.
            Assert.Contains("runway 24 at B, taxi via Enter taxiway C, A, B. Intersection departure, 2447 feet available.", Say("N123AB, request departure from intersection Bravo."));
            Say("Runway 24 at B, taxi via C, A, B, N123AB.");
            // The last point of the read-back route must be the intersection's hold short,
            // compared to six decimals.
            WorldCoordinate end = scene.PlayerAircraft.TaxiReadback.taxiPointPath.Last().WorldCoord;
            Assert.Equal((33.128813, -117.280499), (Math.Round(end.latitude, 6), Math.Round(end.longitude, 6)));
            // Placing the aircraft on that point brings the handoff to tower.
            Assert.Contains("contact Palomar Tower 118.6", Say("/place 33.128813 -117.280499"));
            Say("Palomar Tower 118.6, N123AB.", 2f);
            Say("/com1 118.600", 2f);
            Assert.Contains("N123AB, wind 230 at 8, runway 24, cleared for takeoff, make left closed traffic.", Say("N123AB ready for departure"));
        }

        [Fact]
        public void AuVfrDepartureLeavesTheControlZone()
        {
            FlyAu();
            Assert.Equal(ControllerAI.AIRegion.AU, Region());
            // 11:00 UTC is 21:00 at Camden: the reply that greets says good evening.
            Assert.Matches("VH-ABC, (good evening )?Camden Ground", Say("VH-ABC request taxi"));
            // The AU departure leaves the control zone instead of flying circuits.
            Say("VH-ABC request taxi for VFR departure");
            Say("Taxi to holding point A, runway 06, via C, A, VH-ABC.");
            Say("/place -34.041677 150.679767");
            Say("Camden Tower 120.1, VH-ABC.", 2f);
            Say("/com1 120.100", 2f);
            Assert.Equal("ATC: VH-ABC, hold position. Runway 06, after departure you are cleared to leave the Camden control zone, not above 2200 feet, QNH 1018, squawk 3000.",
                Say("VH-ABC ready for departure"));
        }
    }
}
