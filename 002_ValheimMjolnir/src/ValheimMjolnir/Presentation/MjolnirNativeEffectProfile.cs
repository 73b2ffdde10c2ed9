/*
 * Immutable settings that travel with each effect request: scale, blue lightning tint, reduced
 * flashing, a light-intensity ceiling and a presentation-only flag.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    // Presentation profile applied to instantiated effects.
    internal readonly struct MjolnirNativeEffectProfile
    {
        internal MjolnirNativeEffectProfile(
            bool presentationOnly,
            Vector3 scale,
            bool tintLightningBlue,
            bool reducedFlashing,
            float maximumLightIntensity)
        {
            PresentationOnly = presentationOnly;
            Scale = scale;
            TintLightningBlue = tintLightningBlue;
            ReducedFlashing = reducedFlashing;
            MaximumLightIntensity = maximumLightIntensity;
        }

        internal bool PresentationOnly { get; }

        internal Vector3 Scale { get; }

        internal bool TintLightningBlue { get; }

        internal bool ReducedFlashing { get; }

        internal float MaximumLightIntensity { get; }

        /// <summary>
        /// Default uses unit scale, all flags false and the largest float as the light-intensity
        /// ceiling.
        /// </summary>
        internal static MjolnirNativeEffectProfile Default => new MjolnirNativeEffectProfile(
            false,
            Vector3.one,
            false,
            false,
            float.MaxValue);

    }
}
