using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Stable save scale for the per-character retrieval-worthiness grade:
    /// persisted, resource-like (0..100, higher is more worthy). Clamped
    /// only. Invalid inputs degrade to the floor rather than throwing.
    /// </summary>
    public static class MjolnirWorthinessScale
    {
        public const float Minimum = 0f;
        public const float Maximum = 100f;

        public static float Clamp(float value)
        {
            // NaN goes to the floor explicitly because Math.Min and Math.Max would pass it
            // through. Infinities still clamp to 0 or 100.
            if (float.IsNaN(value))
            {
                return Minimum;
            }
            return Math.Min(Maximum, Math.Max(Minimum, value));
        }
    }
}
