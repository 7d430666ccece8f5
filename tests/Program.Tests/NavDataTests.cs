/*
 * Loads airports from the shipped navigation database and checks what comes out of them: names,
 * runways, gates, frequencies, procedures, terrain and airspace lookups. It then builds taxi
 * routes over each airport's taxi graph. Every route comes from the Route helper, which first
 * finds where the runway path meets the taxi graph nearest to the start point and then asks the
 * airport's path calculator for an outgoing readback to that point. Scene setup and Load come from
 * the SceneTest base.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Host;
using Pathing;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Airports from the nav database, their taxi graph and taxi routes.</summary>
    public class NavDataTests : SceneTest
    {

        /// <summary>
        /// Builds the readback the controller would give from a position to a runway. The empty
        /// list and TaxiDirection.Outgoing are passed for every route, so only the start point and
        /// the runway change from one test to the next.
        /// </summary>
        static TaxiReadback Route(Airport airport, Vector3 from, string runwayId)
        {
            // The target is the taxi point within the runway's extended area that lies closest to
            // the start, so the route ends at that runway's own entry and not at some other taxi
            // point.
            Vector3 entry = airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, from);
            return airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(from, entry, runwayId, new List<string>(), TaxiDirection.Outgoing);
        }

        [Fact]
        public void LoadAirportEventFillsTheAirportFromTheNavDatabase()
        {
            Airport airport = Load("EGHI");

            Assert.Equal("Southampton", airport.name);
            Assert.Equal(new[] { "02", "20" }, airport.runways.Select(r => r.runwayIdentifier));
            Assert.True(airport.runwaysById["02"].hasIls);
            Assert.Equal(5653, airport.runwaysById["20"].lengthFeet);
            // Runway 02's end and runway 20's start share a latitude to four decimals, because the
            // two directions are built from the same strip of pavement.
            Assert.Equal(airport.runwaysById["20"].latitudeStart, airport.runwaysById["02"].latitudeEnd, 4);
            Assert.Equal(3, airport.gates.Count);
            Assert.True(airport.comms.Single(c => c.frequency == Frequency.Tower).preferred);
            Assert.Equal("NORLA1S", airport.stars.Single().name);
            Assert.Equal("SOLNT", airport.approaches.Single().approachTransitions.Single().name);
            Assert.True(airport.PathTreeReady);
            Assert.Same(airport, airport.airportInstance.Airport);
            // Only the airports that were loaded are present, so asking for one that was never
            // loaded gives null.
            Assert.Null(scene.CommonData.AirportData.ReturnAirportByIcao("EGLL"));
            Assert.Equal(44, TerrainWrapper.GetElevation(airport.WorldCoord));
            Assert.Equal("London Control", AirspaceData.GetFrequencyCenter(airport.WorldCoord, 0d).CallSign);

            // A decimal comma in the system's culture keeps the airport's frequencies.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting uses a decimal comma, so a frequency written or read with the
            // current culture would lose its "." here.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally block puts the culture back, even if this assertion fails, so the German
            // culture never reaches later tests.
            try { Assert.Equal("121.960", Load("EGHH").comms.Single(c => c.frequency == Frequency.Ground).commValue); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void TaxiRouteFromGateHoldsShortOfTheDepartureRunway()
        {
            Airport airport = Load("EGHH");
            // The first stand of type Gate, as opposed to Ramp, is the start point for the route.
            GateDetails stand = airport.gates.First(g => g.gateType == GateDetails.GateType.Gate);

            TaxiReadback readback = Route(airport, stand.Position, "26");

            Assert.Equal(new[] { "C", "A" }, readback.taxiIcao);
            Assert.True(readback.targetRunwayHasHoldShort);
            Assert.Empty(readback.runwayHoldShorts);
            TaxiPoint holdShort = readback.ReturnFinalHoldShortInPath("26");
            // The final hold short is the second-to-last point of the path, one step before the
            // runway entry.
            Assert.Equal(readback.taxiPointPath.Count - 2, readback.taxiPointPath.IndexOf(holdShort));
            // pathNodeGCosts add up along the path, so the last of them equals the cost of the
            // whole route.
            Assert.Equal(readback.pathCost, readback.pathNodeGCosts.Last());
        }

        [Fact]
        public void RouteKeepsToTheTaxiwayRatherThanTheRunway()
        {
            Airport airport = Load("EGHH");
            GateDetails stand = airport.gates.First(g => g.gateType == GateDetails.GateType.Gate);
            TaxiPathCalculator calculator = airport.airportInstance.Pathing.PathCalculator;

            TaxiReadback readback = Route(airport, stand.Position, "08");

            // Taxiway A to the threshold, not B onto the runway halfway and a backtrack.
            Assert.Equal(new[] { "C", "A" }, readback.taxiIcao);
            // Exactly one point of the route lies on the runway, and it is the entry at the end.
            Assert.Single(readback.taxiPointPath, p => p.IsPointWithinRunway);
            // Of runway 08's hold shorts, the route passes exactly one.
            Assert.Single(calculator.ReturnHoldShortsForRunway("08"), p => readback.taxiPointPath.Contains(p));
            Assert.Equal(3, calculator.ReturnHoldShortsForRunway("26").Count);
        }

        [Fact]
        public void CrossingHoldShortIsListedAndLeavingARunwayIsNoHoldShort()
        {
            Airport airport = Load("EGHI");
            GateDetails ramp = airport.gates.Single(g => g.gateType == GateDetails.GateType.Ramp);

            TaxiReadback readback = Route(airport, ramp.Position, "20");

            // Across the runway on C, then A to the holding point of 20.
            Assert.Equal(new[] { "C", "XRW20", "A" }, readback.taxiIcao);
            // Assert.Single returns the only crossing, so the next line can check that its path to
            // the runway ends on runway pavement.
            RunwayHoldShort crossing = Assert.Single(readback.runwayHoldShorts);
            Assert.True(crossing.PathToRunway.Last().point.IsPointWithinRunway);
            Assert.True(readback.targetRunwayHasHoldShort);
            // Three hold-short points lie on the path: two at the crossing and the final one
            // before runway 20.
            Assert.Equal(3, readback.taxiPointPath.Count(p => p.IsRunwayHoldShort));

            // The same start and end point are asked for again with "20" in the runway list
            // argument, and this time no runway crossing hold short is listed.
            TaxiReadback issued = airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(ramp.Position, readback.taxiPointPath.Last().Position, "20", new List<string> { "20" }, TaxiDirection.Outgoing);
            Assert.Empty(issued.runwayHoldShorts);
        }
    }
}
