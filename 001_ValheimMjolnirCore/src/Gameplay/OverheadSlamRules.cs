/*
 * Holds the values for one overhead slam at a given stage: hit radius, damage, stagger, knockback,
 * crater size and lightning branch count.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct OverheadSlamProfile
    {
        public OverheadSlamProfile(
            OverheadSlamStage stage, float radius, float damage,
            float stagger, float knockback, float craterRadius,
            float craterDepth, int lightningBranches)
        {
            Stage = stage;
            Radius = radius;
            Damage = damage;
            Stagger = stagger;
            Knockback = knockback;
            CraterRadius = craterRadius;
            CraterDepth = craterDepth;
            LightningBranches = lightningBranches;
        }

        public OverheadSlamStage Stage { get; }
        public float Radius { get; }
        public float Damage { get; }
        public float Stagger { get; }
        public float Knockback { get; }
        public float CraterRadius { get; }
        public float CraterDepth { get; }
        public int LightningBranches { get; }
        /// <summary>
        /// Only the None stage means no slam. The other fields are stored as given and are not
        /// checked here.
        /// </summary>
        public bool ShouldFire => Stage != OverheadSlamStage.None;
    }
}
