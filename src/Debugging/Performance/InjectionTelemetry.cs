using Unity.Profiling;

namespace Debugging.Performance
{
    /// <summary>
    /// Profiler markers for the traffic injection path and a switch for extra timing logs.
    /// </summary>
    public static class InjectionTelemetry
    {
        public static bool Gate = false;

        public static readonly ProfilerMarker MarkerControllerUpdate = new ProfilerMarker("ControllerAI.Update");
        public static readonly ProfilerMarker MarkerSplineGenerate = new ProfilerMarker("FlightSpline.Generate");
        public static readonly ProfilerMarker MarkerSubstateOnTick = new ProfilerMarker("TrafficSubstate.OnTick");
    }
}
