using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extra pitch of landing traffic by distance from touchdown (Unity units, negative before it).
/// </summary>
public class TrafficLandingProfile : ScriptableObject
{
    [SerializeField] private AnimationCurve pitchByDistance = new AnimationCurve();

    public IEnumerable<(float distance, float pitch)> SampleUniform(int samples)
    {
        if (pitchByDistance == null || pitchByDistance.length == 0 || samples < 1) { yield break; }

        float start = pitchByDistance[0].time;
        float end = pitchByDistance[pitchByDistance.length - 1].time;
        for (int i = 0; i < samples; i++)
        {
            float distance = samples == 1 ? start : Mathf.Lerp(start, end, i / (float)(samples - 1));
            yield return (distance, pitchByDistance.Evaluate(distance));
        }
    }
}
