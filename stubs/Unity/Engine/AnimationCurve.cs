// Part of the stand-in for the Unity engine: AnimationCurve with Keyframe, evaluated by cubic Hermite segments as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField]
        private List<Keyframe> keyframes = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => keyframes.ToArray();
            set => keyframes = value.OrderBy(k => k.time).ToList();
        }

        public int length => keyframes.Count;

        public Keyframe this[int index] => keyframes[index];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Unlike Unity, which adds nothing and returns -1 when a key already exists at that time
        /// and computes smooth tangents for a new key, this stub adds a second key with zero
        /// tangents and returns the index of the first key at that time.
        /// </summary>
        public int AddKey(float time, float value)
        {
            keys = keyframes.Append(new Keyframe(time, value)).ToArray();
            return keyframes.FindIndex(k => k.time == time);
        }

        /// <summary>Clamps outside the keys; between two keys a cubic Hermite on their out/in tangents.</summary>
        public float Evaluate(float time)
        {
            if (keyframes.Count == 0)
            {
                return 0f;
            }
            if (time <= keyframes[0].time)
            {
                return keyframes[0].value;
            }
            for (int i = 1; i < keyframes.Count; i++)
            {
                Keyframe a = keyframes[i - 1], b = keyframes[i];
                if (time <= b.time)
                {
                    float dt = b.time - a.time;
                    float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                    return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent
                        + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
                }
            }
            return keyframes[keyframes.Count - 1].value;
        }
    }
}
