// Stand-in for the simulator's ground-services add-on (GSX): it takes the pushback request the program
// sends for the user aircraft and starts its pushback; the host says when the tug has finished.
using System;

namespace GroundServices
{
    public class GroundServicesAddon
    {
        public enum PushbackState { Idle, Requested, Pushing, Completed }

        /// <summary>The add-on running in the simulator; null when it is not installed.</summary>
        public static GroundServicesAddon Running { get; private set; }

        public static GroundServicesAddon Start() => Running = new GroundServicesAddon();

        public static void Stop() => Running = null;

        public PushbackState Pushback { get; private set; }

        /// <summary>Fired with the new state whenever the pushback moves on.</summary>
        public event Action<PushbackState> OnPushbackState;

        /// <summary>The menu choice "request pushback": the tug is called and starts pushing.</summary>
        public void RequestPushback()
        {
            if (Pushback == PushbackState.Requested || Pushback == PushbackState.Pushing) return;
            SetState(PushbackState.Requested);
            SetState(PushbackState.Pushing);
        }

        public void CompletePushback()
        {
            if (Pushback == PushbackState.Pushing) SetState(PushbackState.Completed);
        }

        void SetState(PushbackState state)
        {
            Pushback = state;
            OnPushbackState?.Invoke(state);
        }
    }
}
