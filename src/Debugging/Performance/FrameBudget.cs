namespace Debugging.Performance
{
    /// <summary>
    /// Per-frame work budget shared by the controllers; exhausted work waits for the next frame.
    /// </summary>
    public static class FrameBudget
    {
        public static bool Exhausted { get; set; }
    }
}
