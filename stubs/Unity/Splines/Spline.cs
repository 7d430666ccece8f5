// Part of the stand-in for the Unity engine: a cubic Bezier spline with per-knot tangent modes and named float data.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    [Serializable]
    public class Spline : IReadOnlyList<BezierKnot>
    {
        struct MetaData
        {
            public TangentMode Mode;
            public float Tension;

            public MetaData(TangentMode mode) { Mode = mode; Tension = SplineUtility.DefaultTension; }
        }

        readonly List<BezierKnot> knots = new List<BezierKnot>();
        readonly List<MetaData> metaData = new List<MetaData>();
        readonly Dictionary<string, SplineData<float>> floatData = new Dictionary<string, SplineData<float>>();
        bool closed;
        float[][] curveLuts;
        float length = -1f;

        public Spline() { }

        public Spline(IEnumerable<BezierKnot> knots, bool closed = false)
        {
            Knots = knots;
            this.closed = closed;
        }

        public int Count => knots.Count;

        public bool Closed
        {
            get => closed;
            set
            {
                closed = value;
                SetDirty();
            }
        }

        public IEnumerable<BezierKnot> Knots
        {
            get => knots;
            set
            {
                knots.Clear();
                knots.AddRange(value);
                metaData.Clear();
                for (int i = 0; i < knots.Count; i++)
                    metaData.Add(new MetaData(TangentMode.Broken));
                SetDirty();
            }
        }

        public BezierKnot this[int index]
        {
            get => knots[index];
            set => SetKnot(index, value);
        }

        public void Add(BezierKnot knot) => Insert(knots.Count, knot, TangentMode.Broken);
        public void Add(BezierKnot knot, TangentMode mode) => Insert(knots.Count, knot, mode);
        public void Insert(int index, BezierKnot knot) => Insert(index, knot, TangentMode.Broken);

        public void Insert(int index, BezierKnot knot, TangentMode mode)
        {
            knots.Insert(index, knot);
            metaData.Insert(index, new MetaData(mode));
            ApplyTangentMode(index, BezierTangent.Out);
            ApplyNeighbours(index);
            SetDirty();
        }

        public void RemoveAt(int index)
        {
            knots.RemoveAt(index);
            metaData.RemoveAt(index);
            if (knots.Count > 0)
            {
                int next = Math.Min(index, knots.Count - 1);
                if (metaData[next].Mode == TangentMode.AutoSmooth)
                    ApplyTangentMode(next, BezierTangent.Out);
                ApplyNeighbours(next);
            }
            SetDirty();
        }

        /// <summary>Drops the knots and the float data.</summary>
        public void Clear()
        {
            knots.Clear();
            metaData.Clear();
            floatData.Clear();
            SetDirty();
        }

        public TangentMode GetTangentMode(int index) => metaData[index].Mode;

        public void SetTangentMode(TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            for (int i = 0; i < knots.Count; i++)
                SetTangentModeNoDirty(i, mode, main);
            SetDirty();
        }

        public void SetTangentMode(int index, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            SetTangentModeNoDirty(index, mode, main);
            SetDirty();
        }

        void SetTangentModeNoDirty(int index, TangentMode mode, BezierTangent main)
        {
            var meta = metaData[index];
            // Leaving Linear gives the knot tangents pointing a third of the way to its neighbours.
            if (meta.Mode == TangentMode.Linear && mode >= TangentMode.Mirrored)
            {
                var knot = knots[index];
                quaternion inv = math.inverse(knot.Rotation);
                knot.TangentIn = math.mul(inv, (knots[PreviousIndex(index)].Position - knot.Position) * 0.33f);
                knot.TangentOut = math.mul(inv, (knots[NextIndex(index)].Position - knot.Position) * 0.33f);
                knots[index] = knot;
            }
            meta.Mode = mode;
            metaData[index] = meta;
            ApplyTangentMode(index, main);
        }

        public float GetAutoSmoothTension(int index) => metaData[index].Tension;

        public void SetAutoSmoothTension(int index, float tension)
        {
            var meta = metaData[index];
            meta.Tension = tension;
            metaData[index] = meta;
            if (meta.Mode == TangentMode.AutoSmooth)
                ApplyTangentMode(index, BezierTangent.Out);
            SetDirty();
        }

        /// <summary>Sets the knot, then applies its tangent mode with main leading; AutoSmooth neighbours follow.</summary>
        public void SetKnot(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            knots[index] = value;
            ApplyTangentMode(index, main);
            ApplyNeighbours(index);
            SetDirty();
        }

        void ApplyNeighbours(int index)
        {
            int prev = PreviousIndex(index), next = NextIndex(index);
            if (prev != index && metaData[prev].Mode == TangentMode.AutoSmooth)
                ApplyTangentMode(prev, BezierTangent.Out);
            if (next != index && metaData[next].Mode == TangentMode.AutoSmooth)
                ApplyTangentMode(next, BezierTangent.Out);
        }

        void ApplyTangentMode(int index, BezierTangent main)
        {
            var knot = knots[index];
            switch (metaData[index].Mode)
            {
                case TangentMode.Continuous:
                    knot = knot.BakeTangentDirectionToRotation(false, main);
                    break;
                case TangentMode.Mirrored:
                    knot = knot.BakeTangentDirectionToRotation(true, main);
                    break;
                case TangentMode.Linear:
                    knot.TangentIn = float3.zero;
                    knot.TangentOut = float3.zero;
                    break;
                case TangentMode.AutoSmooth:
                    knot = SplineUtility.GetAutoSmoothKnot(knot.Position, knots[PreviousIndex(index)].Position,
                        knots[NextIndex(index)].Position, math.mul(knot.Rotation, math.up()), metaData[index].Tension);
                    break;
            }
            knots[index] = knot;
        }

        internal int PreviousIndex(int index) => closed ? (index + knots.Count - 1) % knots.Count : Math.Max(index - 1, 0);
        internal int NextIndex(int index) => closed ? (index + 1) % knots.Count : Math.Min(index + 1, knots.Count - 1);

        public BezierCurve GetCurve(int index) => new BezierCurve(knots[index], knots[NextIndex(index)]);

        public float GetCurveLength(int index)
        {
            var lut = GetLut(index);
            return lut[lut.Length - 1];
        }

        public float GetLength()
        {
            if (length < 0f)
            {
                length = 0f;
                int curves = closed ? knots.Count : knots.Count - 1;
                for (int i = 0; i < curves; i++)
                    length += GetCurveLength(i);
            }
            return length;
        }

        /// <summary>Curve t at a distance along curve index, from the curve's arc-length table.</summary>
        public float GetCurveInterpolation(int curveIndex, float curveDistance) => CurveUtility.DistanceToT(GetLut(curveIndex), curveDistance);

        float[] GetLut(int index)
        {
            if (curveLuts == null || curveLuts.Length != knots.Count)
                curveLuts = new float[knots.Count][];
            return curveLuts[index] ??= CurveUtility.BuildDistanceTable(GetCurve(index));
        }

        /// <summary>
        /// Here this only drops the cached arc-length tables and the total length. Unity's Spline
        /// also raises its change events when it is dirtied, and this stub never raises them.
        /// </summary>
        void SetDirty()
        {
            curveLuts = null;
            length = -1f;
        }

        public void SetFloatData(string key, SplineData<float> value) => floatData[key] = value;

        public bool TryGetFloatData(string key, out SplineData<float> data) => floatData.TryGetValue(key, out data);

        public SplineData<float> GetOrCreateFloatData(string key)
        {
            if (!floatData.TryGetValue(key, out var data))
                floatData[key] = data = new SplineData<float>();
            return data;
        }

        public bool RemoveFloatData(string key) => floatData.Remove(key);

        public IEnumerator<BezierKnot> GetEnumerator() => knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => knots.GetEnumerator();
    }
}
