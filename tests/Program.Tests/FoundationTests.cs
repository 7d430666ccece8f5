/*
 * Checks helpers that need only a built scene's assets: phonetic spelling, the active-aircraft
 * runtime set and the curvature centre of a spline. The assembly attribute turns off parallel
 * tests for the whole assembly. This matters because the scenes share the static EngineHost state
 * that Dispose resets.
 */
using System;
using Host;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>The jobs that run on the scene's assets alone: the phonetic alphabet, the runtime set, the turn centre of a spline.</summary>
    public class FoundationTests : IDisposable
    {
        readonly Scene scene = Scene.Build();

        public void Dispose() => EngineHost.Reset();

        [Fact]
        public void PhoneticAlphabetSpellsLettersAndKeepsSuffix()
        {
            Assert.Equal("Golf Alpha Bravo", StringUtilities.ParsePhoneticAlphabet("gab", scene.CommonData.PhoneticAlphabet));
            // Each letter is spelt out, and the rest, -5, is kept after a space.
            Assert.Equal("Kilo -5", StringUtilities.ParsePhoneticAlphabet("K-5", scene.CommonData.PhoneticAlphabet));
        }

        [Fact]
        public void RuntimeSetSkipsNullsAndDuplicates()
        {
            var set = scene.CommonData.ActiveAircraftRuntimeSet;
            var holder = new GameObject("traffic");
            holder.SetActive(false);
            var aircraft = holder.AddComponent<Aircraft>();
            set.Add(aircraft);
            set.Add(aircraft);
            // Two adds of the same aircraft and one of null leave one item, and removing it twice
            // does not throw.
            set.Add(null);
            Assert.Single(set.Items);
            set.Remove(aircraft);
            set.Remove(aircraft);
            Assert.Empty(set.Items);
        }

        [Fact]
        public void CurvatureCentreOfQuarterCircleIsItsCentre()
        {
            // A quarter circle of radius 10 around the origin, in the horizontal plane, 50 units up.
            const float k = 5.5228f;
            var spline = new Spline();
            spline.Add(new BezierKnot(new float3(10, 50, 0), float3.zero, new float3(0, 0, k)));
            spline.Add(new BezierKnot(new float3(0, 50, 10), new float3(k, 0, 0), float3.zero));

            float3 centre = FlatCurvatureUtility.EvaluateCurvatureCenter(spline, 0.5f);

            Assert.InRange(math.distance(centre, new float3(0, 50, 0)), 0f, 0.1f);
            Assert.Equal(float3.zero, FlatCurvatureUtility.EvaluateCurvatureCenter(new Spline(), 0.5f));
        }
    }
}
