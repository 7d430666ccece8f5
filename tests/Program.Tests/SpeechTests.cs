/*
 * Drives the speech path through a built scene. Speak sets the controller voice quality and asks
 * the scene to say a fixed phrase for an airport. It then steps the engine until an audio file
 * exists or an error is flagged, and returns the name of the voice that spoke. The other tests
 * call the voice lookup events and word converters directly, checking which voice rule wins and
 * how names are spelled for speech.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Host;
using SpeechEngine;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Speech: a controller's phrase becomes audio by the chosen quality, in the voice the rules choose.</summary>
    public class SpeechTests : IDisposable
    {
        // Six words at espeak's 175 words a minute: about two seconds.
        const string Phrase = "cleared to land runway two six";

        /// <summary>
        /// A new scene per test; Dispose resets the engine host, so no speech routine carries over.
        /// </summary>
        readonly Scene scene = Scene.Build();

        public void Dispose() => EngineHost.Reset();

        /// <summary>
        /// Runs 20 ms frames with 5 ms sleeps until a file path is set and the routine has
        /// finished, an error is raised, or 20 s of wall time pass; the 1.2 to 4 s range brackets
        /// the phrase's spoken length.
        /// </summary>
        string Speak(SpeechGenerator.SpeechVoiceQuality quality, string airportIcao)
        {
            scene.ControllerVoiceQuality.speechVoiceQuality = quality;
            scene.Say(airportIcao, Phrase);
            var clock = Stopwatch.StartNew();
            while ((scene.SpeechConsole.LastAudioPath == null || scene.SpeechGenerator.IsRunningSpeechRoutine) && !scene.SpeechError.Value && clock.Elapsed.TotalSeconds < 20)
            {
                EngineHost.Step(0.02f);
                Thread.Sleep(5);
            }
            Assert.False(scene.SpeechError.Value);
            Assert.InRange(scene.SpeechConsole.LastAudioSeconds, 1.2f, 4f);
            Assert.True(new FileInfo(scene.SpeechConsole.LastAudioPath).Length > 0);
            // The voice is read from the last request the speech console received, not from the
            // quality that was set.
            return scene.SpeechConsole.LastRequest.character.name;
        }

        [Fact]
        public void OffLogsTheTextWithoutAudio()
        {
            string logged = null;
            scene.OnLogCommunication.OnEvent += (text, type, isPlayer) => logged = text;
            // No quality is set, so the scene's default applies; 100 frames of 0.02 s give it two
            // simulated seconds to log the phrase.
            scene.Say("EGHH", Phrase);
            for (int i = 0; i < 100; i++)
                EngineHost.Step(0.02f);
            Assert.Equal(Phrase, logged);
            Assert.Null(scene.SpeechConsole.LastAudioPath);
        }

        [Fact]
        public void BasicSpeaksMp3InTheAirportsVoice()
        {
            Assert.Equal("Irish Controller", Speak(SpeechGenerator.SpeechVoiceQuality.Basic, "EGHI"));
            Assert.EndsWith(".mp3", scene.SpeechConsole.LastAudioPath);
        }

        [Fact]
        public void LocalSpeaksWavThroughTheNativeVoice()
        {
            Assert.Equal("Irish Controller", Speak(SpeechGenerator.SpeechVoiceQuality.Local, "EGHI"));
            Assert.EndsWith(".wav", scene.SpeechConsole.LastAudioPath);
        }

        [Fact]
        public void PremiumNeedsSessionTimeElseFallsBackToBasic()
        {
            Speak(SpeechGenerator.SpeechVoiceQuality.Premium, "EGHH");
            // Without session time the request falls back to Basic, so no characters are counted.
            Assert.Equal(0, scene.CharacterCounter.Value);

            scene.Session.TimeRemaining = 600f;
            Assert.Equal("UK Controller 1", Speak(SpeechGenerator.SpeechVoiceQuality.Premium, "EGHH"));
            // With 600 s of session time the premium voice speaks and the counter grows by the
            // phrase's 30 characters.
            Assert.Equal(Phrase.Length, scene.CharacterCounter.Value);
        }

        [Fact]
        public void Com1VolumeFollowsTheCockpitRadio()
        {
            scene.CommonData.CockpitRadioControls.SetValue(true);
            scene.Simulator.Com1Volume = 0.5f;
            EngineHost.Step(0.02f);
            Assert.True(scene.RadioMixer.GetFloat("Comm1_Volume", out float volume));
            // With cockpit radio controls on, a COM1 volume of 0.5 sets the mixer's Comm1_Volume
            // to -24.5, compared to two decimals, once a frame has run.
            Assert.Equal(-24.5f, volume, 2);

            scene.Simulator.Com1Power = false;
            EngineHost.Step(0.02f);
            scene.RadioMixer.GetFloat("Comm1_Volume", out volume);
            // Powering COM1 off drops the same parameter to -50.
            Assert.Equal(-50f, volume);
        }

        [Fact]
        public void ControllerVoiceByAirportThenAreaCodeThenAccentMap()
        {
            ControllerVoices.ControllerCharacter Voice(string icao, double lat, double lon) =>
                scene.OnControllerVoiceRequest.Invoke(icao, new WorldCoordinate(lat, lon), icao);

            Assert.Equal("Irish Controller", Voice("EGHI", 50.95, -1.36).name);
            Assert.StartsWith("UK Controller", Voice("EGHH", 50.78, -1.84).name);
            Assert.StartsWith("US Controller", Voice("KJFK", 40.64, -73.78).name);
            Assert.Equal("Australian Voice", Voice("YSSY", -33.95, 151.18).name);
            Assert.Equal("Irish Controller", Voice("LFPG", 53.42, -6.27).name);
            // The same LFPG code gives the Irish voice at the first coordinates and a US voice at
            // the second, so for this ICAO the position decides.
            Assert.StartsWith("US Controller", Voice("LFPG", 49.01, 2.55).name);
        }

        [Fact]
        public void VoiceSetPicksOnlyTheQualitysVoicesWithoutRepeating()
        {
            UnityEngine.Random.InitState(1); // the weighted pick rolls the dice
            string[] Picks() => Enumerable.Range(0, 4).Select(_ => scene.OnControllerVoiceRequest.Invoke("EGHH", new WorldCoordinate(50.78, -1.84), "EGHH").name).ToArray();

            // At the default quality four picks cover exactly the two UK controllers; under
            // Premium every pick is UK Controller 1.
            Assert.Equal(new[] { "UK Controller 1", "UK Controller 2" }, Picks().Distinct().OrderBy(n => n));
            scene.ControllerVoiceQuality.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Premium;
            Assert.All(Picks(), name => Assert.Equal("UK Controller 1", name));
        }

        [Fact]
        public void PilotVoiceByAirlineThenRegistrationThenDefault()
        {
            // Builds an inactive aircraft with only its common data injected, so ReturnCharacter
            // works from the airline and tail number alone.
            string Pilot(string airline, string tail)
            {
                var go = new GameObject("traffic");
                go.SetActive(false);
                Aircraft aircraft = go.AddComponent<Aircraft>();
                EngineHost.SetField(aircraft, "commonData", scene.CommonData);
                aircraft.FlightPlan.planAirlineIcao = airline;
                aircraft.AircraftData.SetTailNumber(tail);
                return aircraft.ReturnCharacter().name;
            }

            // BAW wins over the N123AB tail, so the airline is checked first; with no airline, or
            // XXX, the registration prefix decides, and D-EABC falls to the US default.
            Assert.Equal("UK Pilot", Pilot("BAW", "N123AB"));
            Assert.Equal("Australian Voice", Pilot("", "VH-OQA"));
            Assert.Equal("UK Pilot", Pilot("XXX", "G-ABCD"));
            Assert.Equal("US Pilot", Pilot("", "D-EABC"));

            // For the player aircraft the voice follows the auto-respond character index, and
            // index 1 gives the UK pilot.
            scene.AutoRespondCharacterIndex.SetValue(1);
            Assert.Equal("UK Pilot", scene.PlayerAircraft.ReturnCharacter().name);
        }

        [Fact]
        public void TablesSayProceduresWaypointsAndNouns()
        {
            var southampton = new WorldCoordinate(50.95, -1.36);
            // Procedure idents become a waypoint name plus digit and letter words, using the given
            // position; GWC2Y at EGHH also has a top altitude of 6000 in the custom user data.
            Assert.Equal("goodwood two yankee", WordConverter.ConvertProcedureName("GWC2Y", scene.CommonData, southampton));
            Assert.Equal("southampton three foxtrot", WordConverter.ConvertProcedureName("SAM3F", scene.CommonData, southampton));
            // Nouns inside a full sentence are swapped for their spoken spelling while the other
            // words stay as they are.
            Assert.Equal("Contact Born muth tower", WordConverter.ConvertFullStringNouns("Contact Bournemouth tower", scene.CommonData));
            Assert.Equal(6000, scene.CommonData.CustomUserDataAsset.TryGetTopAltitude("EGHH", "GWC2Y"));
        }
    }
}
