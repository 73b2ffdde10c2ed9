namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Sizes the terrain dent a slam leaves, capped at <see cref="MaximumRadius"/>
    /// and <see cref="MaximumDepth"/>.
    /// </summary>
    public static class SlamCraterPolicy
    {
        public const float MaximumRadius = 6f;
        public const float MaximumDepth = 1.25f;

        /// <summary>
        /// The share of the configured size that a zero-intensity slam still digs.
        /// </summary>
        public const float MinimumScale = 0.6f;

        public static CraterProfile Build(float radius, float depth, float intensity)
        {
            float scale = Clamp(Sanitize(intensity), 0f, 1f);
            // The tier runs from 0.6 at zero intensity to 1 at full. Radius 5, depth 1 and
            // intensity 0.5 give tier 0.8, radius 4 and depth 0.8. Radius 10 at full intensity is
            // capped to 6.
            float tier = MinimumScale + (1f - MinimumScale) * scale;
            float craterRadius = Clamp(Sanitize(radius) * tier, 0f, MaximumRadius);
            float craterDepth = Clamp(Sanitize(depth) * tier, 0f, MaximumDepth);
            // Negative configured sizes clamp to 0. A crater counts only when both radius and
            // depth are above zero.
            return new CraterProfile(
                craterDepth > 0f && craterRadius > 0f, scale, craterRadius, craterDepth);
        }

        private static float Clamp(float value, float low, float high)
            => value < low ? low : value > high ? high : value;

        private static float Sanitize(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }
}
