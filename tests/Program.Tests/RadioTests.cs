/*
 * Checks the radio path end to end against the scene SceneTest builds: which ControllerAI the
 * player's aircraft holds as COM1 is retuned, how calls typed, picked from the menu or run as
 * scripts turn into pending requests and lines recorded in said, and how the keyword and best-fit
 * parsers judge readbacks and calls. The constructor gives every test the same start, the plan
 * imported and nothing yet recorded, so each assertion on said sees only speech the test itself
 * caused. The parser tests build their evaluators directly and use the scene only for its phonetic
 * alphabet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using Host;
using KeywordParser;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Tuning, the pilot's calls through the keyword parser, the controllers' scripts and readback checks.</summary>
    public class RadioTests : SceneTest
    {

        // The sample VFR flight, parked at Bournemouth, COM1 on the ground frequency.
        public RadioTests()
        {
            // The import logs a marker when it ends; RunUntilImported waits for it, and one more
            // second lets the COM1 tuning from the plan settle before the test begins.
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            RunUntilImported();
            Run(1f);
            // Drops whatever the import caused to be said, so tests can use said.Single() and
            // said.First().
            said.Clear();
        }

        /// <summary>
        /// Read afresh on each use; it is null when the tuned frequency has no controller, as guard
        /// 121.5 shows below.
        /// </summary>
        ControllerAI Tuned => scene.PlayerAircraft.TunedControllerAI;

        [Fact]
        public void Com1GivesTheAirportsControllerCreatedOnceAndGuardHasNone()
        {
            // The controller's name joins airport, role and frequency, and being tuned registers
            // the player with it.
            ControllerAI ground = Tuned;
            Assert.Equal("ControllerAI_EGHH_Ground_121.960", ground.name);
            Assert.True(ground.IsPlayerRegistered);

            // Tuning away both clears Tuned and unregisters the player from the ground controller
            // it left.
            Call("/com1 121.5", 0.5f);
            Assert.Null(Tuned);
            Assert.False(ground.IsPlayerRegistered);

            // The short form 121.96 gives back the very instance named with 121.960, and its
            // toolbar again offers Request Taxi.
            Call("/com1 121.96", 0.5f);
            Assert.Same(ground, Tuned);
            Assert.Contains(scene.PlayerAircraft.ReturnActionsToolbar(), a => a.actionName == "Request Taxi");

            // With the cockpit's COM1 switched off the radio is dead: no controller stays tuned.
            scene.CommonData.CockpitRadioControls.SetValue(true);
            scene.Simulator.Com1Power = false;
            Call("/com1 125.605", 0.5f);
            Assert.Null(Tuned);
            Assert.False(ground.IsPlayerRegistered);
        }

        [Fact]
        public void ASecondImportLeavesCom1FollowingTheSimulator()
        {
            ControllerAI ground = Tuned;
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            // The log still holds the first import's marker, so RunUntilImported would return at
            // once; splitting on the marker gives 2 pieces after one import and 3 after two, so
            // this waits for the second.
            RunUntil(() => log.ToString().Split("FLIGHT INFORMATION END").Length > 2);
            Run(1f);

            Call("/com1 125.605", 0.5f);
            Assert.Equal("ControllerAI_EGHH_Tower_125.605", Tuned.name);
            Assert.False(ground.IsPlayerRegistered);
            Call("/com1 121.96", 0.5f);
            // Returning to ground after the second import gives back the same instance, not one
            // made afresh.
            Assert.Same(ground, Tuned);
        }

        [Fact]
        public void TaxiCallIsMatchedToTheMenuAndHandedToTheController()
        {
            // Handled with no frames run, so both assertions see what the call does at once: the
            // menu entry it matched and exactly one request queued on the controller.
            scene.Input.Handle("Bournemouth ground, G-BXYZ, request taxi");
            Assert.Equal("Request Taxi", scene.RequestSubmitted.Value);
            Assert.IsType<AICommunicationSystem.VFR.VFR_TaxiRequest>(Tuned.PendingRequests.Single());
        }

        [Fact]
        public void ACallWithoutCallsignIsAskedForItAndAWrongAnswerCorrected()
        {
            // The transcription lacks a callsign; the verifier script asks for one and runs the
            // wrapped NoFlightPlanScript only once the answer matches.
            scene.CommonData.SpeechTranscription.SetTranscription("Bournemouth ground request taxi");
            var reply = new AICommunicationSystem.IFR.NoFlightPlanScript(scene.PlayerAircraft, Tuned, false);
            Tuned.GenerateAndRunScript(new GenericVerifyCallsignEvaluatorScript(scene.PlayerAircraft, Tuned, false, reply,
                new TextSpeakPhrase("Aircraft calling for taxi instruction, say callsign.")), scene.PlayerAircraft);
            Run(3f);
            Assert.Equal("ATC: Aircraft calling for taxi instruction, say callsign.", said.Last());
            // While waiting for the answer the action stack offers a single Callsign response.
            Assert.Equal("Callsign", scene.CommonData.ActionStack.ResponseActions.Single().actionName);

            Call("Cessna");
            // A type name is not a callsign, so the question is asked again rather than the reply
            // run.
            Assert.Equal("ATC: Say again callsign.", said.Last());

            Call("golf bravo x-ray yankee zulu");
            // The spelled callsign matches G-BXYZ, so the wrapped reply is spoken, the Callsign
            // response removed and the controller goes back to Evaluating.
            Assert.StartsWith("ATC: G-BXYZ, Bournemouth Ground, I have no flight plan", said.Last());
            Assert.Empty(scene.CommonData.ActionStack.ResponseActions);
            Assert.Equal(ControllerAI.AIState.Evaluating, Tuned.State);
        }

        [Fact]
        public void UnmatchedCallIsAskedToSayAgainAndAnEmptyOneIsDropped()
        {
            // An empty call is dropped before transcription: no words are stored and nothing is
            // said.
            Call("");
            Assert.Empty(said);
            Assert.Empty(scene.CommonData.SpeechTranscription.Words);

            scene.Input.Handle("Bournemouth ground, G-BXYZ, what lovely weather");
            RunUntil(() => said.Count > 0);
            // Two more seconds after the first line would let a second reply show, so
            // said.Single() proves there is only the one say-again.
            Run(2f);
            Assert.Equal("ATC: G-BXYZ, say again.", said.Single());
        }

        [Fact]
        public void AMenuPickIsSaidForThePilotAndHeardAsTheirCall()
        {
            Call("/menu Request Taxi", 3f);
            Assert.Equal("Player: G-BXYZ, request taxi.", said.First());
            Assert.Equal("Request Taxi", scene.RequestSubmitted.Value);
        }

        [Fact]
        public void APickWithoutVoiceIsLoggedForThePilotAndOnlyTheAnswerIsSpoken()
        {
            // Zero seconds run, so the voice setting is in place before the pick; the pick passes
            // false as its second argument.
            Call("/voice basic", 0f);
            scene.PlayerAircraft.SubmitPlayerActionString("Request Taxi", false);
            // Waits for both lines, an audio file and the end of speech; the log then holds
            // exactly one audio line, for the answer, while the pilot's call still appears in
            // said.
            RunUntil(() => said.Count > 1 && scene.SpeechConsole.LastAudioPath != null && !scene.SpeechGenerator.IsRunningSpeechRoutine);
            Assert.Equal("Player: G-BXYZ, request taxi.", said.First());
            Assert.Single(log.ToString().Split('\n'), line => line.Contains("audio:"));
        }

        [Fact]
        public void AControllerThatDrawsTheLastChatterSourceIsHeardAndGoesOn()
        {
            // Ground controllers made afresh until one draws the last of the background chatter sources.
            while (Tuned.BackgroundChatterIndex != 3)
            {
                // Unregistering and then tuning away and back makes the scene create a new ground
                // controller, which draws a new chatter index; the loop repeats until it draws 3.
                scene.FrequencyManager.UnregisterController(Tuned);
                Call("/com1 121.5", 0.2f);
                Call("/com1 121.96", 0.2f);
            }
            Call("/voice basic", 0f);
            // The first call gets a bare identification from the controller, the second a full
            // taxi clearance; said is cleared before each so said.Single() holds the reply alone.
            foreach ((string call, string reply) in new[] { ("G-BXYZ request taxi", "Bournemouth Ground"), ("G-BXYZ request taxi for circuits", "taxi to holding point A, runway 26") })
            {
                said.Clear();
                Call(call);
                // Heard to its end, then the controller awaits the next call.
                RunUntil(() => said.Count > 0 && scene.SpeechConsole.LastAudioPath != null && !scene.SpeechGenerator.IsRunningSpeechRoutine);
                // Three more seconds after the audio ends, so the flag read below shows speech has
                // stopped for good.
                Run(3f);
                Assert.Contains(reply, said.Single());
                Assert.EndsWith(".mp3", scene.SpeechConsole.LastAudioPath);
                Assert.False(scene.SpeechPlaying.Value);
            }
        }

        /// <summary>
        /// Each row gives one keyword to a fresh evaluator and the readback after
        /// ParseSpeechTranscription with an empty conversion table; for example NumericExact finds
        /// 4521 in spoken digits, but 2000 is not found in 20000, and RunwayExact 9 matches runway
        /// 09.
        /// </summary>
        [Theory]
        [InlineData(KeywordParseRule.Exact, "hold short", "taxi via alpha, hold short runway 26", true)]
        [InlineData(KeywordParseRule.Exact, "hold short", "taxi via alpha", false)]
        [InlineData(KeywordParseRule.NumericExact, "4521", "squawk 4 5 2 1", true)]
        [InlineData(KeywordParseRule.NumericExact, "2000", "not above 20000", false)]
        [InlineData(KeywordParseRule.RunwayExact, "2 7 Left", "runway 27 left cleared for takeoff", true)]
        [InlineData(KeywordParseRule.RunwayExact, "2 7 Left", "runway 27 right", false)]
        [InlineData(KeywordParseRule.RunwayExact, "9", "runway 09", true)]
        [InlineData(KeywordParseRule.RadioExact, "1 2 1 point 7 5 0", "contact tower 121.75", true)]
        [InlineData(KeywordParseRule.TaxiExact, "Alpha, Bravo", "taxi via alpha bravo", true)]
        [InlineData(KeywordParseRule.TaxiExact, "Enter taxiway C A1", "runway 24 taxi via C A N123AB", true)]
        [InlineData(KeywordParseRule.TaxiExact, "Enter taxiway A", "runway two six via bravo", false)]
        [InlineData(KeywordParseRule.TaxiExact, "Enter taxiway A", "runway two six, hotel", false)]
        [InlineData(KeywordParseRule.TaxiExact, "Enter taxiway A", "holding point A, runway 26, via B", false)]
        [InlineData(KeywordParseRule.TaxiExact, "Enter taxiway A, B", "runway two six via Alpha Bravo Charlie", false)]
        [InlineData(KeywordParseRule.TaxiExact, "Enter taxiway B", "runway two six, alpha bravo", false)]
        [InlineData(KeywordParseRule.CallsignExactAlphabetic, "G-BXYZ", "golf bravo x-ray yankee zulu", true)]
        [InlineData(KeywordParseRule.CallsignExactAlphabetic, "G-BXYZ", "golf bravo x-ray", false)]
        public void ReadbackKeywordRules(KeywordParseRule rule, string keyword, string readback, bool passes)
        {
            var evaluator = new ParseEvaluator();
            evaluator.NewKeyword(keyword, rule);
            string parsed = StringUtilities.ParseSpeechTranscription(readback, ScriptableObject.CreateInstance<SpeechConversionTable>());
            Assert.Equal(passes ? EvaluatorResult.Pass : EvaluatorResult.Fail, evaluator.Evaluate(parsed, scene.CommonData.PhoneticAlphabet));
        }

        // One evaluator as the takeoff clearances build it: the runway and the circuit direction together.
        [Theory]
        [InlineData("cleared for takeoff runway two six, left hand circuits", true)]
        [InlineData("cleared for takeoff runway 26, right hand circuits", false)]
        [InlineData("cleared for takeoff, left hand circuits", false)]
        public void RunwayAndCircuitDirectionAreReadBackTogether(string readback, bool passes)
        {
            // Both keywords must pass: the wrong circuit direction fails, and so does a readback
            // that leaves out the runway.
            var evaluator = new ParseEvaluator();
            evaluator.NewKeyword("2 6", KeywordParseRule.RunwayExact);
            evaluator.NewKeyword("left", KeywordParseRule.Exact);
            string parsed = StringUtilities.ParseSpeechTranscription(readback, ScriptableObject.CreateInstance<SpeechConversionTable>());
            Assert.Equal(passes ? EvaluatorResult.Pass : EvaluatorResult.Fail, evaluator.Evaluate(parsed, scene.CommonData.PhoneticAlphabet));
        }

        [Fact]
        public void BestFitNeedsEveryRequiredGroupAndPrefersTheFullerMatch()
        {
            // Intersection has two required groups, "taxi" and "intersection"; text holding only
            // "request taxi" satisfies Request Taxi alone, text holding both words fits
            // Intersection, and text matching no group gives null.
            var parser = new BestFitParser();
            parser.AddKeywordAlternatives("Request Taxi", new List<string> { "request taxi", "taxi" }, true);
            parser.AddKeywordAlternatives("Intersection", new List<string> { "taxi" }, true);
            parser.AddKeywordAlternatives("Intersection", new List<string> { "intersection" }, true);

            Assert.Equal("Request Taxi", parser.GetBestFitForText("g-bxyz request taxi").ParserName);
            Assert.Equal("Intersection", parser.GetBestFitForText("request taxi intersection departure").ParserName);
            Assert.Null(parser.GetBestFitForText("ready for departure"));
        }
    }
}
