// Part of the stand-in for the Unity engine: a value keyed at a position along a spline.
using System;

namespace UnityEngine.Splines
{
    [Serializable]
    public struct DataPoint<TDataType>
    {
        public float Index;
        public TDataType Value;

        public DataPoint(float index, TDataType value)
        {
            Index = index;
            Value = value;
        }
    }
}
