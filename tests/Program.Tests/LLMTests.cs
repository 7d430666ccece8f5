/*
 * Drives the simulator's language-model replies to free questions and its closest-command
 * fallback, end to end through the engine loop. Each test starts from the sample flight imported
 * in the constructor, turns the model on where it needs it, sends one typed line through the
 * scene's input, and steps frames until something is spoken or a log marker appears. Spoken lines
 * reach the said list through the speech-request event hooked at the end of setup. The tests then
 * check that list, the submitted request shown to the pilot, the tuned controller's history or
 * pending requests, and the audit files written on disk. Console output is captured into log for
 * the whole test and given back in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using Host;
using LLMTypes;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Free questions answered by the language model with its tools, and the closest-command fallback.</summary>
    public class LLMTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own scene, because xUnit builds a new instance of the class for every
        /// test and every theory row.
        /// </summary>
        readonly Scene scene = Scene.Build();
        readonly List<string> said = new List<string>();
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;

        // The sample VFR flight, parked at Bournemouth, COM1 on the ground frequency.
        public LLMTests()
        {
            // Must come before the import, because the wait below looks for the import's end
            // marker in this captured output.
            Console.SetOut(log);
            // No scheduled traffic: what spawns would depend on the time of day.
            foreach (IntValue density in scene.TrafficDensity)
                density.SetValue(0);
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            // Passes as soon as the import has written its marker, or gives up after 600 frames
            // without failing; the assertions are what catch a stalled import.
            Run(() => log.ToString().Contains("FLIGHT INFORMATION END"));
            // The condition is never true, so this always steps exactly 10 frames to let the
            // imported flight settle.
            Run(() => false, 10);
            // Subscribed only after setup, so anything spoken during the import is never counted
            // by the tests.
            scene.OnGenerateSpeechRequest.OnEvent += t => said.Add(t.textSpeakPhrase.text);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // Runs after the console is restored, so anything the reset prints goes to the real
            // console rather than to this test's log.
            EngineHost.Reset();
        }

        // Steps the loop (the service answers between frames) until done, at most frames; after 50 quick
        // frames each waits longer, so a slow machine's service gets some 10 s before the frames run out.
        static void Run(Func<bool> done, int frames = 600)
        {
            // The condition is checked before each frame, so one that already holds costs no
            // frame. Worked numbers for the default 600: 50 frames sleep 2 ms (0.1 s) and 550
            // sleep 20 ms (11 s), while the engine itself advances 60 s.
            for (int i = 0; i < frames && !done(); i++)
            {
                EngineHost.Step(0.1f);
                Thread.Sleep(i < 50 ? 2 : 20);
            }
        }

        /// <summary>
        /// Sends one line as the pilot's input, then steps frames until done holds or Run's frame
        /// limit is reached.
        /// </summary>
        void Call(string line, Func<bool> done)
        {
            scene.Input.Handle(line);
            Run(done);
        }

        [Fact]
        public void WeatherQuestionIsAnsweredFromTheWeatherToolAndKeptInTheHistory()
        {
            // The model is off unless switched on here, so each test that needs it sets the flag
            // itself.
            scene.CommonData.IsBatcLLMEnabled.SetValue(true);

            Call("What is the weather at Bournemouth?", () => said.Count > 0);

            Assert.Equal("Pilot Request", scene.RequestSubmitted.Value);
            // Single also proves that exactly one line was spoken in reply.
            string answer = said.Single();
            Assert.Contains("Bournemouth QNH 1015", answer);
            Assert.Contains("Bournemouth QFE 1014", answer);
            Assert.Contains("wind 260 at 12 knots", answer);
            // The history stores the spoken answer next to the question as transcribed, lowercased
            // and without its question mark, and holds only this one exchange.
            Assert.Equal((answer, "what is the weather at bournemouth"), scene.PlayerAircraft.TunedControllerAI.LlmMessageHistory.Single());
        }

        [Fact]
        public void TrafficQuestionIsAnsweredFromTheTrafficTool()
        {
            scene.CommonData.IsBatcLLMEnabled.SetValue(true);
            var go = new GameObject("BAW12");
            Aircraft traffic = go.AddComponent<Aircraft>();
            // AddComponent gives a bare Aircraft, so its commonData field is set through
            // EngineHost.SetField before the callsign and airframe are filled in.
            EngineHost.SetField(traffic, "commonData", scene.CommonData);
            traffic.AircraftData.SetCallsign("BAW12", scene.CommonData);
            traffic.AircraftData.SetAirframeName("Airbus A320");
            traffic.AircraftData.SetAltitude(3000);
            traffic.WorldPosition.worldCoord = new WorldCoordinate(50.81, -1.855);
            // Without this the aircraft is only a game object; the asserted reply shows the
            // traffic tool reads aircraft from this active set.
            scene.CommonData.ActiveAircraftRuntimeSet.Add(traffic);

            Call("Is there any traffic around me?", () => said.Count > 0);

            Assert.Equal("Traffic BAW12, a Airbus A320, at your 12 o' clock, 1.8 miles, 3000 feet, heading 0.", said.Single());
        }

        [Fact]
        public void EachExchangeIsWrittenToTheAuditLog()
        {
            scene.CommonData.IsBatcLLMEnabled.SetValue(true);
            Call("Can you tell me the altimeter?", () => said.Count > 0);

            string folder = Path.Combine(Application.persistentDataPath, "LLMAudit");
            // index.log holds one JSON entry per line, and the last line belongs to the session
            // that has just been written.
            var index = JsonConvert.DeserializeObject<LLMAuditIndexEntry>(File.ReadLines(Path.Combine(folder, "index.log")).Last());
            // The session's own log is named by its session_id, and its last line is the exchange
            // this test made.
            string text = File.ReadLines(Path.Combine(folder, index.session_id + ".log")).Last();
            var entry = JsonConvert.DeserializeObject<LLMAuditLogEntry>(text);
            // text_size in the index equals the character length of that log line.
            Assert.Equal(text.Length, index.text_size);
            Assert.Equal("can you tell me the altimeter", entry.auditTranscription);
            Assert.Equal(4, entry.requestBody.messages.Count); // system, question, tool call, tool answer
            // What was spoken is exactly the content of the model's first choice.
            Assert.Equal(said.Single(), entry.responseBody.choices[0].message.content);
        }

        // The menu holds one call the keyword parser cannot match (it wants "with you"), named with ": " as
        // "Taxi: Departure" is; the service's confidence is the share of the call's ten words said.
        [Theory]
        [InlineData("G-BXYZ request further climb due to weather ahead", "Climb: Request further climb due to weather ahead on current heading", true)]
        [InlineData("G-BXYZ request further climb due to weather", "Confirm Climb: Request further climb due to weather ahead on current heading", false)]
        [InlineData("G-BXYZ request further climb due", "Did Not Copy", false)]
        [InlineData("thank you", "Processing Response", false)]
        public void ClosestCommandIsSubmittedConfirmedOrNotCopied(string call, string display, bool submitted)
        {
            ControllerAI ground = scene.PlayerAircraft.TunedControllerAI;
            // Worked numbers over the ten words after ": ": the first row says 7 of them (0.7) and
            // is submitted, the second says 6 (0.6) and is only offered for confirmation, the
            // third says 4 (0.4) and is not copied, and "thank you" says none of them.
            var action = new GenericWithYouAction(scene.PlayerAircraft, scene.CommonData, false, null) { actionName = "Climb: Request further climb due to weather ahead on current heading" };
            // Puts the call on the request menu, where both the keyword parser and the
            // closest-command service can see it.
            scene.CommonData.ActionStack.AddRequestAction(action, true);

            // The match is logged before anything is spoken, so this marker is what shows the
            // service has answered, even in rows that never speak.
            Call(call, () => log.ToString().Contains("Closest Command Match"));
            // Up to 30 more frames for a reply; rows that stay silent use all of them, which gives
            // an unwanted "say again" time to appear.
            Run(() => said.Count > 0, 30);

            Assert.Equal(display, scene.RequestSubmitted.Value);
            // Only a submitted match leaves a GenericWithYou request pending with the ground
            // controller.
            Assert.Equal(submitted, ground.PendingRequests.Any(r => r is GenericWithYou));
            // When the display is a "Confirm" prompt, the same action object is held as the
            // misunderstood call waiting to be confirmed.
            Assert.Equal(display.StartsWith("Confirm"), ground.VerifyMisunderstoodPlayerAction == action);
            // Only the not-copied row speaks, with the controller asking for the call again; the
            // other rows must stay silent.
            Assert.Equal(display == "Did Not Copy" ? new[] { "G-BXYZ, say again." } : new string[0], said);
        }
    }
}
