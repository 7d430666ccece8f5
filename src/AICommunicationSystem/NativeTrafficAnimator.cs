using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Holds the per-aircraft animation targets for an AI aircraft: flaps,
    /// spoilers, lights, engine state and thrust reverser. Each tick it
    /// rate-limits flaps, slats and spoilers toward their targets and pushes
    /// the whole state to native code in a single call.
    /// </summary>
    public class NativeTrafficAnimator
    {
        // ── Diagnostic logging ────────────────────────────────────────────
        //
        // When enabled, target changes are logged. While flaps or spoilers
        // are still moving, every 30th Tick also logs the current state.
        // Lines are prefixed with the owner's callsign.
        public static bool DiagnosticLoggingEnabled = false;
        /// <summary>
        /// Counts only ticks in which flaps or spoilers are still moving, and goes back to 0 once
        /// both settle. This makes the first state line of a new movement appear 30 ticks after it
        /// starts.
        /// </summary>
        private int diagTickCounter = 0;
        public string OwnerCallsign { get; set; } = "?";

        // ── Animation rate constants ──────────────────────────────────────
        //
        // Percent per second at which flaps, slats and spoilers move toward
        // their targets. Slats follow the flap target at their own rate.
        public const float FlapsRatePerSec   = 6.5f;
        /// <summary>
        /// At 10 %/s slats outrun flaps at 6.5 %/s toward the same flap target. A 0→30 flap target
        /// takes slats 3 s and flaps about 4.6 s.
        /// </summary>
        public const float SlatsRatePerSec   = 10f;
        /// <summary>
        /// Spoilers move much faster. 0→100 takes 2 s, against roughly 15.4 s for full flap travel.
        /// </summary>
        public const float SpoilersRatePerSec = 50f;

        // ── Animation targets (set by the decision setters) ───────────────
        // The aircraft chases these each Tick via the dt-rate limiter.
        private float flapsTarget = 0f;        // flap target (0..100 with 0=clean)
        /// <summary>
        /// Writes go through SetSpoilersTarget, so the value always stays within 0..100.
        /// </summary>
        private float spoilersTarget = 0f;     // spoiler target percent (0..100)
        /// <summary>
        /// Changes the pushed throttle, N1, N2 and jet thrust in Tick. The stored forward engine
        /// values are left untouched, so switching off restores them on the next tick.
        /// </summary>
        private bool reverserActive = false; // thrust-reverser state

        // ── Light toggles ─────────────────────────────────────────────────
        //
        // Pushed as 0/1 on every Tick. When TaxiUsesLandingLight is set,
        // the taxi light also switches the landing light on.
        private bool lightNav = false;
        private bool lightBeacon = false;
        private bool lightLanding = false;
        private bool lightTaxi = false;
        private bool lightStrobe = false;
        public bool TaxiUsesLandingLight { get; set; } = false;

        // ── Engine state (set by NAC decision block) ──────────────────────
        private float n1_1 = 0f, n1_2 = 0f, n1_3 = 0f, n1_4 = 0f;
        private float n2_1 = 0f, n2_2 = 0f, n2_3 = 0f, n2_4 = 0f;
        private float forwardThr1 = 0f, forwardThr2 = 0f, forwardThr3 = 0f, forwardThr4 = 0f;

        // ── Current animation state values (mutated by Tick) ──────────────
        private float flapsCurrent = 0f;
        private float slatsCurrent = 0f;
        private float spoilersCurrent = 0f;

        /// <summary>
        /// Returns the forward N1 as set, without the reverser floor applied in Tick.
        /// </summary>
        public float CurrentN1Engine1 { get { return n1_1; } }
        public float CurrentN1Engine2 { get { return n1_2; } }
        public float CurrentN2Engine1 { get { return n2_1; } }
        public float CurrentN2Engine2 { get { return n2_2; } }

        // ── Thrust-reverser constants ─────────────────────────────────────
        //
        // While the reverser is active, every throttle is replaced by
        // ReverserThrottleValue and N1/N2 are floored at the values below.
        public const float ReverserThrottleValue = -27f;
        /// <summary>
        /// Used as floors through Mathf.Max, so higher set values pass through. A set N1 of 40 is
        /// sent as 75 while reversing, and a set N1 of 90 stays 90.
        /// </summary>
        public const float ReverserN1Pct = 75f;
        public const float ReverserN2Pct = 90f;

        // ── Position setters (NAC calls these on changed values) ──────────

        public void SetFlapsTarget(float pct)
        {
            // Clamp to 0..100.
            float clamped = Mathf.Clamp(pct, 0.0f, 100.0f);
            // Logs only real changes. Approximately keeps repeated calls with the same value
            // quiet, and the log shows the old target, the new target and the current flap
            // position.
            if (DiagnosticLoggingEnabled && !Mathf.Approximately(clamped, flapsTarget))
            {
                Debug.Log($"[NativeAnim] {OwnerCallsign} SetFlapsTarget {flapsTarget:F0}→{clamped:F0} (current={flapsCurrent:F1})");
            }
            // Only the target is stored here. flapsCurrent catches up during the following Ticks
            // at FlapsRatePerSec.
            flapsTarget = clamped;
        }

        public void SetSpoilersTarget(float pct)
        {
            float clamped = Mathf.Clamp(pct, 0.0f, 100.0f);
            if (DiagnosticLoggingEnabled && !Mathf.Approximately(clamped, spoilersTarget))
            {
                Debug.Log($"[NativeAnim] {OwnerCallsign} SetSpoilersTarget {spoilersTarget:F0}→{clamped:F0} (current={spoilersCurrent:F1})");
            }
            spoilersTarget = clamped;
        }

        /// <summary>
        /// Has an effect only on the next Tick, because nothing is pushed to native code from here.
        /// </summary>
        public void SetReverserActive(bool active) { reverserActive = active; }

        public void SetNavLight(bool on)     { lightNav = on; }
        public void SetBeaconLight(bool on)  { lightBeacon = on; }
        public void SetLandingLight(bool on) { lightLanding = on; }
        public void SetTaxiLight(bool on)    { lightTaxi = on; }
        public void SetStrobeLight(bool on)  { lightStrobe = on; }

        // ── Engine state setter ───────────────────────────────────────────
        // N1, N2 and forward throttle for up to four engines.
        public void SetEngineState(
            float n1Engine1, float n1Engine2, float n1Engine3, float n1Engine4,
            float n2Engine1, float n2Engine2, float n2Engine3, float n2Engine4,
            float thrEngine1, float thrEngine2, float thrEngine3, float thrEngine4)
        {
            // Values are stored without clamping, and N1 here also drives the combustion and jet
            // thrust fields in Tick.
            n1_1 = n1Engine1;     n1_2 = n1Engine2;     n1_3 = n1Engine3;     n1_4 = n1Engine4;
            n2_1 = n2Engine1;     n2_2 = n2Engine2;     n2_3 = n2Engine3;     n2_4 = n2Engine4;
            forwardThr1 = thrEngine1; forwardThr2 = thrEngine2; forwardThr3 = thrEngine3; forwardThr4 = thrEngine4;
        }

        // ── Per-tick integration + push ───────────────────────────────────
        // Called once per tick per animated aircraft. Moves flaps, slats
        // and spoilers toward their targets by rate * dt, then pushes the
        // whole state to native code in one call.
        //
        // Returns -1 for an invalid object id or a null wrapper (no call
        // issued); otherwise the result of the native call.
        public int Tick(float dt, int simObjectId, SimConnectBindingWrapper wrapper)
        {
            // Returns before any integration, so flaps, slats and spoilers do not advance on
            // rejected ticks. They resume from where they were once a valid id and wrapper arrive.
            if (simObjectId <= 0 || wrapper == null)
            {
                return -1;
            }

            // ── Integrate flaps / slats / spoilers toward target ──
            // MoveTowards caps the change rate; values that reach their
            // target stay there.
            flapsCurrent    = Mathf.MoveTowards(flapsCurrent,    flapsTarget,    FlapsRatePerSec    * dt);
            // Slats chase flapsTarget, because there is no separate slat target. Retracting flaps
            // therefore also retracts slats.
            slatsCurrent    = Mathf.MoveTowards(slatsCurrent,    flapsTarget,    SlatsRatePerSec    * dt);
            // A zero or negative dt leaves all three values in place, because the max delta is 0
            // or negative.
            spoilersCurrent = Mathf.MoveTowards(spoilersCurrent, spoilersTarget, SpoilersRatePerSec * dt);

            if (DiagnosticLoggingEnabled)
            {
                // Log every 30th tick while a control is still moving.
                bool flapsMovingDiag    = !Mathf.Approximately(flapsCurrent,    flapsTarget);
                bool spoilersMovingDiag = !Mathf.Approximately(spoilersCurrent, spoilersTarget);
                if (flapsMovingDiag || spoilersMovingDiag)
                {
                    diagTickCounter++;
                    if (diagTickCounter >= 30)
                    {
                        diagTickCounter = 0;
                        Debug.Log($"[NativeAnim] {OwnerCallsign} Tick dt={dt:F4}s flaps={flapsCurrent:F1}/{flapsTarget:F0} spoilers={spoilersCurrent:F1}/{spoilersTarget:F0}");
                    }
                }
                else
                {
                    diagTickCounter = 0;
                }
            }

            // ── Forward throttle / engine state, with reverser swap-in ──
            // When reverser is active, the throttle / N1 / N2 values
            // become the reverser sentinel and floor instead of the real
            // forward values.
            float thr1 = reverserActive ? ReverserThrottleValue : forwardThr1;
            float thr2 = reverserActive ? ReverserThrottleValue : forwardThr2;
            float thr3 = reverserActive ? ReverserThrottleValue : forwardThr3;
            float thr4 = reverserActive ? ReverserThrottleValue : forwardThr4;

            // Applies the floor only when the reverser is active. Forward N1 passes through
            // unchanged otherwise.
            float n1_1_eff = reverserActive ? Mathf.Max(ReverserN1Pct, n1_1) : n1_1;
            float n1_2_eff = reverserActive ? Mathf.Max(ReverserN1Pct, n1_2) : n1_2;
            float n1_3_eff = reverserActive ? Mathf.Max(ReverserN1Pct, n1_3) : n1_3;
            float n1_4_eff = reverserActive ? Mathf.Max(ReverserN1Pct, n1_4) : n1_4;

            float n2_1_eff = reverserActive ? Mathf.Max(ReverserN2Pct, n2_1) : n2_1;
            float n2_2_eff = reverserActive ? Mathf.Max(ReverserN2Pct, n2_2) : n2_2;
            float n2_3_eff = reverserActive ? Mathf.Max(ReverserN2Pct, n2_3) : n2_3;
            float n2_4_eff = reverserActive ? Mathf.Max(ReverserN2Pct, n2_4) : n2_4;

            // Jet thrust is 100 × N1 when the reverser is off, so N1 60 gives 6000. It is a fixed
            // -2000 while reversing, whatever the N1 floor is.
            float jetThrust1_eff = reverserActive ? -2000f : n1_1 * 100;
            float jetThrust2_eff = reverserActive ? -2000f : n1_2 * 100;
            float jetThrust3_eff = reverserActive ? -2000f : n1_3 * 100;
            float jetThrust4_eff = reverserActive ? -2000f : n1_4 * 100;

            // ── Create state table and push ──
            NativeTrafficAnimState state;
            // Starts from default so that every field not set below is sent as zero.
            state = default(NativeTrafficAnimState);
            state.flapsLeft = flapsCurrent;
            state.flapsRight = flapsCurrent;
            state.slatsLeft = slatsCurrent;
            state.slatsRight = slatsCurrent;
            state.spoilersLeft = spoilersCurrent;
            state.spoilersRight = spoilersCurrent;

            state.n1_1 = n1_1_eff;
            state.n1_2 = n1_2_eff;
            state.n1_3 = n1_3_eff;
            state.n1_4 = n1_4_eff;
            state.n2_1 = n2_1_eff;
            state.n2_2 = n2_2_eff;
            state.n2_3 = n2_3_eff;
            state.n2_4 = n2_4_eff;

            state.thr1 = thr1;
            state.thr2 = thr2;
            state.thr3 = thr3;
            state.thr4 = thr4;

            state.lightNav = lightNav ? 1 : 0;
            state.lightBeacon = lightBeacon ? 1 : 0;
            // Landing light is on if it is set directly, or if the taxi light is on while
            // TaxiUsesLandingLight is true. The taxi light field itself still follows lightTaxi
            // alone.
            state.lightLanding = (lightLanding || (lightTaxi && TaxiUsesLandingLight)) ? 1 : 0;
            state.lightTaxi = lightTaxi ? 1 : 0;
            state.lightStrobe = lightStrobe ? 1 : 0;

            // Uses the raw N1, not the reverser-floored value. An engine set to N1 ≤ 1 reports no
            // combustion even while the reverser floor sends 75.
            state.eng1Combustion = n1_1 > 1.0f ? 1 : 0;
            state.eng2Combustion = n1_2 > 1.0f ? 1 : 0;
            state.eng3Combustion = n1_3 > 1.0f ? 1 : 0;
            state.eng4Combustion = n1_4 > 1.0f ? 1 : 0;

            state.jetThrust1 = jetThrust1_eff;
            state.jetThrust2 = jetThrust2_eff;
            state.jetThrust3 = jetThrust3_eff;
            state.jetThrust4 = jetThrust4_eff;

            // Passed by ref as one struct, so the whole aircraft state goes across in a single
            // call per tick.
            return wrapper.UpdateNativeTrafficState(simObjectId, ref state);
        }
    }
}
