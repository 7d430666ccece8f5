/*
 * Checks what the radios hear of the ATIS on the sample Bournemouth–Southampton flight. Each test
 * starts from the imported plan with COM1 on the ground frequency. It tunes COM1 or COM2 through
 * console commands, steps the scene and then reads the log. LastAtis cuts that log at the latest
 * ATIS reading, so each check sees only the most recent broadcast. The last test follows a new
 * METAR from the next ATIS letter into the controller's spoken weather answer.
 */
using System.IO;
using System.Linq;
using AICommunicationSystem;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The ATIS heard on COM1 and COM2, and a new observation read in the next one.</summary>
    public class AtisTests : SceneTest
    {
        // The sample VFR flight, parked at Bournemouth, COM1 on the ground frequency.
        public AtisTests()
        {
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            RunUntilImported();
            Run(1f);
        }

        ControllerAI Tuned => scene.PlayerAircraft.TunedControllerAI;

        // The console from the ATIS readers' last reading on: its text and voice, then its audio (nothing before any reading).
        string[] LastAtis()
        {
            // The log is split into lines and searched from the end. When both airports have been
            // read, as in the tuning loop, only the later reading and the lines after it, such as
            // its audio line, are returned.
            var lines = log.ToString().Split('\n').ToList();
            int last = lines.FindLastIndex(l => l.StartsWith("ATIS: "));
            return last < 0 ? new string[0] : lines.Skip(last).ToArray();
        }

        [Fact]
        public void Com1OnEachAtisFrequencyReadsThatAirportsAtisInItsVoiceUntilRetuned()
        {
            Call("/voice basic", 0f);
            foreach ((string frequency, string icao, string voice) in new[] { ("133.355", "EGHH", "UK Controller"), ("136.105", "EGHI", "Irish Controller") })
            {
                Call("/com1 " + frequency, 0.5f);
                Assert.Equal(Frequency.ATIS, Tuned.CommDetails.frequency);
                RunUntil(() => scene.AtisSpeechEngine.IsPlayingAtis);
                Run(0.2f);
                // On the second pass of the loop these checks see EGHI's reading, because LastAtis
                // skips EGHH's earlier one.
                Assert.StartsWith($"ATIS: {icao} ATIS A ", LastAtis()[0]);
                Assert.Contains("[voice: " + voice, LastAtis()[0]);
                Assert.Contains(LastAtis(), l => l.StartsWith("  audio: ") && l.Contains(".mp3"));
            }

            // Leaving the ATIS frequency for 121.960 must stop the playback and leave COM1 on a
            // ground frequency.
            Call("/com1 121.960", 1f);
            Assert.False(scene.AtisSpeechEngine.IsPlayingAtis);
            Assert.Equal(Frequency.Ground, Tuned.CommDetails.frequency);
        }

        [Fact]
        public void GroundAndTowerDoNotReadTheAtis()
        {
            Run(3f);
            Call("/com1 125.605", 3f);
            Assert.True(Tuned.IsPlayerRegistered);
            // The log holds no reading at all: neither the constructor's ground frequency nor the
            // tower frequency, where the player is registered, produced one.
            Assert.Empty(LastAtis());
        }

        [Fact]
        public void Com2ReadsTheOtherAirportsAtisWhileCom1StaysWithItsController()
        {
            // This is kept before COM2 is tuned, so Assert.Same proves COM1's controller object
            // did not change.
            ControllerAI ground = Tuned;
            Call("/com2 136.105", 3f);
            Assert.StartsWith("ATIS: EGHI ATIS A ", LastAtis()[0]);
            Assert.Contains("[Radio] COM2: EGHI ATIS", log.ToString());
            Assert.Same(ground, Tuned);
            Assert.True(ground.IsPlayerRegistered);
        }

        [Fact]
        public void NewObservationIsReadInTheNextAtisAndTheWeatherAnswer()
        {
            Call("/com1 133.355", 1f);
            Call("/metar EGHH EGHH 141150Z 30018KT 9999 BKN025 11/05 Q1009", 1f);
            RunUntil(() => LastAtis().FirstOrDefault()?.StartsWith("ATIS: EGHH ATIS B ") == true);
            Assert.Contains("30018KT 9999 BKN025 11/05 Q1009", LastAtis()[0]);
            Assert.StartsWith("EGHH ATIS B ", scene.CommonData.AirportData.ReturnAirportByIcao("EGHH").atis.text);

            Call("/com1 121.960", 1f);
            scene.CommonData.IsBatcLLMEnabled.SetValue(true);
            scene.Input.Handle("What is the weather at Bournemouth?");
            RunUntil(() => said.Any(s => s.Contains("weather at")));
            // The new observation is turned into speech: 30018KT becomes wind 300 at 18 knots and
            // Q1009 becomes QNH 1009.
            Assert.Contains(said, s => s.Contains("wind 300 at 18 knots") && s.Contains("Bournemouth QNH 1009"));
        }
    }
}
