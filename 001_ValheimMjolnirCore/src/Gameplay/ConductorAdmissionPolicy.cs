using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Pure conductor admission and bounded-count helpers. The metal-conductor cap
    /// is enforced at the admission boundary.</summary>
    public static class ConductorAdmissionPolicy
    {
        public const int DefaultMaximumMetalConductors = 12;
        public const int MaximumMetalConductorCap = 32;

        public static bool IsConductiveMaterial(ConductorMaterialKind material)
            => material == ConductorMaterialKind.Metal;

        /// <summary>The configured metal-conductor cap clamped to [0, 32].</summary>
        public static int MetalConductorLimit(int configuredMaximum)
            => Math.Min(MaximumMetalConductorCap, Math.Max(0, configuredMaximum));

        /// <summary>How many of <paramref name="available"/> admitted metal blocks the cap
        /// permits, [0, min(32, configured)].</summary>
        public static int AdmittedMetalConductorCount(int available, int configuredMaximum)
            => Math.Min(Math.Max(0, available), MetalConductorLimit(configuredMaximum));
    }
}
