// Part of the stand-in for the Unity engine: values keyed along a spline, kept sorted by index.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>
    /// Points stay sorted through an upper-bound binary search, so points with equal indices keep
    /// their insertion order, and a replaced point is put back at its sorted place. Evaluate clamps
    /// t on an open spline or wraps it on a closed one. It then finds the pair of points around t
    /// and blends them by the fraction of the way between their indices. On a closed spline the
    /// last point wraps back to the first.
    /// </summary>
    [Serializable]
    public class SplineData<T> : IEnumerable<DataPoint<T>>
    {
        readonly List<DataPoint<T>> dataPoints = new List<DataPoint<T>>();

        public PathIndexUnit PathIndexUnit { get; set; } = PathIndexUnit.Knot;
        public T DefaultValue { get; set; }
        public int Count => dataPoints.Count;

        public DataPoint<T> this[int index]
        {
            get => dataPoints[index];
            set => SetDataPoint(index, value);
        }

        public int Add(float t, T data) => Add(new DataPoint<T>(t, data));

        /// <summary>Inserts after any point with the same index; returns the position.</summary>
        public int Add(DataPoint<T> dataPoint)
        {
            int i = UpperBound(dataPoint.Index);
            dataPoints.Insert(i, dataPoint);
            return i;
        }

        public void SetDataPoint(int index, DataPoint<T> value)
        {
            dataPoints.RemoveAt(index);
            Add(value);
        }

        public void RemoveAt(int index) => dataPoints.RemoveAt(index);
        public void Clear() => dataPoints.Clear();

        int UpperBound(float index)
        {
            int lo = 0, hi = dataPoints.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (dataPoints[mid].Index <= index) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        public T Evaluate<TInterpolator>(Spline spline, float t, PathIndexUnit indexUnit, TInterpolator interpolator)
            where TInterpolator : IInterpolator<T>
        {
            return Evaluate(spline, indexUnit == PathIndexUnit ? t : spline.ConvertIndexUnit(t, indexUnit, PathIndexUnit), interpolator);
        }

        /// <summary>t is in this data's PathIndexUnit; values between points are blended by the interpolator.</summary>
        public T Evaluate<TInterpolator>(Spline spline, float t, TInterpolator interpolator) where TInterpolator : IInterpolator<T>
        {
            if (spline.Count < 1 || dataPoints.Count == 0)
                return default;
            float max = PathIndexUnit == PathIndexUnit.Distance ? spline.GetLength()
                : PathIndexUnit == PathIndexUnit.Normalized ? 1f
                : spline.Closed ? spline.Count : spline.Count - 1;
            bool closed = spline.Closed;
            if (closed)
            {
                max = math.max((float)Math.Ceiling(dataPoints[dataPoints.Count - 1].Index / max) * max, max);
                t = t < 0f ? max + t % max : t % max;
            }
            else
                t = math.clamp(t, 0f, max);
            int from = UpperBound(t) - 1;
            if (from < 0)
                from = closed ? dataPoints.Count - 1 : 0;
            int to = closed ? (from + 1) % dataPoints.Count : Math.Min(from + 1, dataPoints.Count - 1);
            float fromIndex = dataPoints[from].Index, toIndex = dataPoints[to].Index;
            if (from > to)
                toIndex += max;
            if (t < fromIndex && closed)
                t += max;
            float lerp = toIndex == fromIndex ? 0f : math.abs(math.max(0f, t - fromIndex) / (toIndex - fromIndex));
            return interpolator.Interpolate(dataPoints[from].Value, dataPoints[to].Value, lerp);
        }

        public IEnumerator<DataPoint<T>> GetEnumerator() => dataPoints.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => dataPoints.GetEnumerator();
    }
}
