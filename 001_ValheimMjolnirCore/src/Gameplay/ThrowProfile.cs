/*
 * Three immutable value carriers, for a throw, a recall and a crater. Each constructor stores its
 * arguments in get-only properties exactly as given, with no sanitizing, clamping or cross-checks,
 * so any range rules have to hold before construction.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Unlike ThrowGuidanceSettings, nothing here is filtered: a NaN, infinite or negative speed,
    /// range or multiplier reaches every reader unchanged.
    /// </summary>
    public readonly struct ThrowProfile
    {
        public ThrowProfile(
            float normalizedCharge,
            float overcharge,
            ThrowChargeTier tier,
            float speed,
            float range,
            float damageMultiplier,
            float structureDamageMultiplier,
            float knockbackMultiplier,
            float spinRate)
        {
            NormalizedCharge = normalizedCharge;
            Overcharge = overcharge;
            Tier = tier;
            Speed = speed;
            Range = range;
            DamageMultiplier = damageMultiplier;
            StructureDamageMultiplier = structureDamageMultiplier;
            KnockbackMultiplier = knockbackMultiplier;
            SpinRate = spinRate;
        }

        public float NormalizedCharge { get; }
        public float Overcharge { get; }
        public ThrowChargeTier Tier { get; }
        public float Speed { get; }
        public float Range { get; }
        public float DamageMultiplier { get; }
        public float StructureDamageMultiplier { get; }
        public float KnockbackMultiplier { get; }
        public float SpinRate { get; }
    }

    /// <summary>
    /// LongDistance and ExtremeDistance are stored independently, and the constructor does not
    /// relate the two flags to each other or to the speeds.
    /// </summary>
    public readonly struct RecallProfile
    {
        public RecallProfile(
            float acceleration,
            float maximumSpeed,
            bool longDistance,
            bool extremeDistance)
        {
            Acceleration = acceleration;
            MaximumSpeed = maximumSpeed;
            LongDistance = longDistance;
            ExtremeDistance = extremeDistance;
        }

        public float Acceleration { get; }
        public float MaximumSpeed { get; }
        public bool LongDistance { get; }
        public bool ExtremeDistance { get; }
    }

    /// <summary>
    /// ShouldCreate is kept apart from the sizes, so a profile may carry false with a non-zero
    /// Intensity, Radius or Depth. Readers must check the flag rather than infer it from the
    /// numbers.
    /// </summary>
    public readonly struct CraterProfile
    {
        public CraterProfile(bool shouldCreate, float intensity, float radius, float depth)
        {
            ShouldCreate = shouldCreate;
            Intensity = intensity;
            Radius = radius;
            Depth = depth;
        }

        public bool ShouldCreate { get; }
        public float Intensity { get; }
        public float Radius { get; }
        public float Depth { get; }
    }
}
