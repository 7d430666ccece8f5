using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Measures the time between issuing a vector instruction and the aircraft
    /// actually executing the turn. Used to estimate how much lead time the
    /// player needs to speak a vector instruction before reaching the waypoint.
    /// </summary>
    public class ReactionTimeTracker
    {
        private enum Phase { Idle, WaitingForReaction, WaitingForBank }

        // Thresholds
        private const float HeadingChangeDetectionDeg = 3f;
        private const float HeadingSettledDeg = 5f;
        private const float TimeoutSeconds = 30f;
        private const float EmaAlpha = 0.25f;

        // Defaults used before any measurements are available
        private const float DefaultReactionSeconds = 8f;
        private const float DefaultBankSeconds = 6f;

        private Phase currentPhase = Phase.Idle;
        private float instructionTime;
        private float reactionStartTime;
        private float headingAtInstruction;
        private int targetHeading;
        private int validSamples;

        private float smoothedReactionSeconds = DefaultReactionSeconds;
        private float smoothedBankSeconds = DefaultBankSeconds;

        public float ReactionSeconds => smoothedReactionSeconds;
        public float BankSeconds => smoothedBankSeconds;
        public float TotalDelaySeconds => smoothedReactionSeconds + smoothedBankSeconds;
        /// <summary>
        /// The estimate counts as trustworthy only once two full turns have completed; a timeout
        /// never adds a sample.
        /// </summary>
        public bool HasValidEstimate => validSamples >= 2;

        /// <summary>Called when a vector instruction has been issued to an aircraft.</summary>
        public void OnInstructionIssued(int heading, float currentHeading, float currentTime)
        {
            // A new instruction restarts measurement even if a previous turn is still being timed,
            // so that turn is dropped.
            currentPhase = Phase.WaitingForReaction;
            instructionTime = currentTime;
            headingAtInstruction = currentHeading;
            targetHeading = heading;
        }

        /// <summary>Called every frame per aircraft to detect when the turn starts and rollout completes.</summary>
        public void OnTick(float currentHeading, float currentTime)
        {
            if (currentPhase == Phase.Idle) return;

            // Timeout — aircraft never reacted
            if (currentTime - instructionTime > TimeoutSeconds)
            {
                currentPhase = Phase.Idle;
                return;
            }

            if (currentPhase == Phase.WaitingForReaction)
            {
                // Detect first heading change beyond noise floor → start of turn
                float headingDelta = Mathf.Abs(Mathf.DeltaAngle(headingAtInstruction, currentHeading));
                // The 3 degree floor keeps heading jitter from being read as the start of the
                // turn.
                if (headingDelta > HeadingChangeDetectionDeg)
                {
                    float measured = currentTime - instructionTime;
                    reactionStartTime = currentTime;

                    // The first measurement replaces the default outright rather than blending
                    // with it. With alpha 0.25, a smoothed value of 8 s and a new 12 s sample give
                    // 9 s.
                    if (validSamples == 0)
                        smoothedReactionSeconds = measured;
                    else
                        smoothedReactionSeconds = EmaAlpha * measured + (1 - EmaAlpha) * smoothedReactionSeconds;

                    currentPhase = Phase.WaitingForBank;
                }
            }
            else if (currentPhase == Phase.WaitingForBank)
            {
                // Detect heading within settled buffer of target → rollout complete
                float remaining = Mathf.Abs(Mathf.DeltaAngle(currentHeading, targetHeading));
                if (remaining <= HeadingSettledDeg)
                {
                    // Bank time is measured from when the turn was first detected, not from when
                    // the instruction was issued.
                    float measured = currentTime - reactionStartTime;

                    if (validSamples == 0)
                        smoothedBankSeconds = measured;
                    else
                        smoothedBankSeconds = EmaAlpha * measured + (1 - EmaAlpha) * smoothedBankSeconds;

                    // A sample is counted only after both phases finish, so reaction and bank
                    // times always update together.
                    validSamples++;
                    currentPhase = Phase.Idle;
                }
            }
        }

        /// <summary>
        /// Reset clears the learned averages as well as the phase.
        /// </summary>
        public void Reset()
        {
            currentPhase = Phase.Idle;
            smoothedReactionSeconds = DefaultReactionSeconds;
            smoothedBankSeconds = DefaultBankSeconds;
            validSamples = 0;
        }
    }
}
