using System;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using Host;
using UnityEngine;
using VectorInstructions;
using Xunit;

namespace Program.Tests
{
    /// <summary>Issue 8: IFR flights in the air: departure, center, descent, approach, go-around, ATIS cycles, datalink, vectors.</summary>
    public class IfrAirTests : SceneTest
    {
        public override void Dispose()
        {
            scene.Cpdlc.Logoff();
            base.Dispose();
            WebServices.MetarService.DataFile = Path.Combine(WebServices.WebServicesHost.DataPath, "metar.txt");
        }

        // Steps until the phrase has been said, at most maxSeconds of game time.
        void RunUntilSaid(string phrase, float maxSeconds)
        {
            for (float t = 0; t < maxSeconds && !said.Contains("ATC: " + phrase); t += 0.1f)
                Run(0.1f);
        }

        // BAW12 just airborne from Bournemouth for Southampton, checked in with the departure radar.
        Aircraft Departure()
        {
            scene.Input.Handle("/ifrflight BAW12 EGHH EGHI 9000");
            for (int i = 0; i < 6000 && !scene.IfrTraffic.ContainsKey("BAW12"); i++) Run(0.1f);
            Run(1f);
            Call("/call BAW12 withyou");
            return scene.IfrTraffic["BAW12"];
        }

        // BAW12 descending, handed to Solent Radar and given its approach.
        Aircraft Arrival()
        {
            Aircraft aircraft = Departure();
            Call("/fix BAW12 TOC 7000 250");
            Call("/call BAW12 withyou");
            Call("/call BAW12 descent");
            RunUntilSaid("BAW12, descend to 4,000, QNH 1015.", 60f);
            Call("/fix BAW12 TOD 7000 250", 8f);
            RunUntilSaid("BAW12, contact Solent Radar 120.23.", 60f);
            Call("/call BAW12 withyou");
            return aircraft;
        }

        [Fact]
        public void DepartureIsGivenRadarContactAndTheClimbThenHandedToTheCenter()
        {
            Aircraft aircraft = Departure();
            Assert.Contains("ATC: BAW12, Bournemouth Radar, radar contact, climb to 9,000.", said);
            Assert.Equal(9000, aircraft.AircraftStateFlags.assignedAltitude);

            Call("/fix BAW12 TOC 7000 250");
            Assert.Contains("ATC: BAW12, contact London Control 132.605.", said);
            Assert.True(aircraft.TunedControllerAI.IsCenter);
        }

        [Fact]
        public void ArrivalIsGivenTheDescentHandedToApproachAndTheAtisLetterIsHeard()
        {
            Aircraft aircraft = Arrival();
            Assert.Contains("ATC: BAW12, descend to 4,000, QNH 1015.", said);
            Assert.Contains("ATC: BAW12, contact Solent Radar 120.23.", said);
            // "with you, information A" names the current letter: no reminder of it.
            Assert.Contains("ATC: BAW12, Southampton Solent Radar, expect ILS approach runway 02, QNH 1015.", said);
            Assert.True(aircraft.AircraftStateFlags.isOnApproach);
        }

        [Fact]
        public void GoAroundOnTheApproachFrequencyGetsTheMissedApproachThenAHeading()
        {
            Aircraft aircraft = Arrival();
            Call("/fix BAW12 SOLNT 3000 200");
            Call("/call BAW12 goaround", 12f);
            Assert.Contains("ATC: BAW12, roger, climb to 3,000, expect vectors for the ILS approach runway 02.", said);
            Assert.True(aircraft.AircraftStateFlags.isGoingAround);

            // Past the second go-around fix the leg to the third is flown on the controller's heading.
            Call("/fix BAW12 GoAround2 3000 180", 8f);
            Assert.Contains(said, s => s.StartsWith("ATC: BAW12, turn left heading "));
        }

        [Fact]
        public void GoAroundOnTheTowerIsAnsweredAndHandedBackToApproach()
        {
            Aircraft aircraft = Arrival();
            Call("/fix BAW12 FI02 1700 160");
            RunUntilSaid("BAW12, contact Southampton Tower 118.205.", 30f);
            Call("/call BAW12 goaround", 12f);
            Assert.Contains("ATC: BAW12, roger, climb to 3,000, expect vectors for the ILS approach runway 02.", said);
            Assert.Equal(2, said.Count(s => s == "ATC: BAW12, contact Solent Radar 120.23."));
            Assert.Equal(Frequency.Approach, aircraft.TunedControllerAI.CommDetails.frequency);
        }

        [Fact]
        public void AltitudeRequestIsAnsweredFromTheCallAndAnUnknownOneIsRefused()
        {
            Aircraft aircraft = Departure();
            ControllerAI radar = aircraft.TunedControllerAI;
            scene.CommonData.SpeechTranscription.SetTranscription("BAW12 request flight level 80");
            radar.AddRequest(new AltitudeChangeRequest(aircraft));
            Run(6f);
            Assert.Contains("ATC: BAW12, climb to 8,000.", said);
            Assert.Equal(8000, aircraft.AircraftStateFlags.assignedAltitude);

            scene.CommonData.SpeechTranscription.SetTranscription("BAW12 request a different altitude");
            radar.AddRequest(new AltitudeChangeRequest(aircraft));
            Run(6f);
            Assert.Contains("ATC: BAW12, unable, maintain 8,000.", said);
        }

        [Fact]
        public void NewMetarStartsTheNextAtisLetterBroadcastToThePlayer()
        {
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            for (int i = 0; i < 6000 && !log.ToString().Contains("FLIGHT INFORMATION END"); i++) Run(0.1f);
            Call("/com1 120.23", 3f);
            Call("/metar EGHI EGHI 141150Z 21014KT 9999 BKN025 12/08 Q1013", 8f);
            Assert.Equal("B", scene.CommonData.AirportData.ReturnAirportByIcao("EGHI").atisInformationLetter);
            Assert.Contains(said, s => s.StartsWith("ATC: All stations, Southampton information B is now current, QNH 1013"));
        }

        [Fact]
        public void CenterAnswersTheDatalinkRequestByDatalinkUntilWilco()
        {
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            for (int i = 0; i < 6000 && !log.ToString().Contains("FLIGHT INFORMATION END"); i++) Run(0.1f);
            scene.SetPlayerIfr();
            Call("/place 50.85 -1.65 12000 60", 1f);
            Call("/com1 132.605", 3f);
            Assert.False(scene.Cpdlc.Logon("XXXX"));
            Assert.True(scene.Cpdlc.Logon("EGTT"));
            AircraftStateFlags flags = scene.PlayerAircraft.AircraftStateFlags;

            scene.Cpdlc.SendRequest("CLIMB TO FL140");
            Run(3f);
            Assert.Equal("CLIMB TO FL140", Assert.Single(scene.Cpdlc.OpenMessages).message.text);
            scene.Cpdlc.Respond(true);
            Assert.Equal(14000, flags.assignedAltitude);

            scene.Cpdlc.SendRequest("CLIMB TO FL160");
            Run(3f);
            scene.Cpdlc.Respond(false);
            Assert.Empty(scene.Cpdlc.OpenMessages);
            Assert.Equal(14000, flags.assignedAltitude);
        }

        [Fact]
        public void VectorCalculatorFiresOnEntryThenHoldsThroughItsCooldown()
        {
            Aircraft aircraft = Departure();
            VectorInstruction vector = aircraft.AircraftStateFlags.currentVectorInstruction;
            VectorInstructionIssued first = vector.VectorCalculator.QueryIssueInstruction(aircraft, scene.CommonData.VectorCalculatorParemeters);
            Assert.Equal("Initial", first.issueReason);
            Assert.InRange(first.heading, 1, 360);

            aircraft.AircraftStateFlags.wasInVectorInstruction = true;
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
                double hours = i * 10 / 3600.0;
                estimator.OnTick(data, new WorldCoordinate(50 + 200 * hours / 60, -1.5 + 20 * hours / 60 / Math.Cos(50 * Math.PI / 180)), i * 10f);
            }
            Assert.True(estimator.HasValidEstimate);
            Assert.InRange(estimator.WindDirectionFrom, 265f, 275f);

            // To hold a northbound track the heading is turned left, into the wind, by about asin(20/200).
            (float heading, _) = estimator.ComputeWindCorrectedHeading(360f, 200f);
            Assert.InRange(heading, 352f, 356f);
        }
    }
}
