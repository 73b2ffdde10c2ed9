/*
 * Decides whether a game Character counts as a large enemy for the combo, and whether a newly seen
 * enemy is big enough to replace the current one. TryClassify reads max health and mass, gets a
 * body size from MeasureBody's chain of fallbacks, and passes these with the boss flag and three
 * config thresholds to LargeTargetAdmission.Classify. It turns the resulting verdict into a
 * LargeEnemyProfile. IsSignificantlyLarger compares two such profiles using a config multiplier.
 * No state is kept between calls.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities
{
    /// <summary>
    /// Immutable snapshot of one classification. Its default value has IsLarge false and all
    /// measures zero, which is what TryClassify returns on failure.
    /// </summary>
    internal readonly struct LargeEnemyProfile
    {
        internal LargeEnemyProfile(
            bool isLarge,
            float estimatedSize,
            float maxHealth,
            float mass,
            LargeEnemyClassificationSource source)
        {
            IsLarge = isLarge;
            EstimatedSize = estimatedSize;
            MaxHealth = maxHealth;
            Mass = mass;
            Source = source;
        }

        internal bool IsLarge { get; }
        internal float EstimatedSize { get; }
        internal float MaxHealth { get; }
        internal float Mass { get; }
        internal LargeEnemyClassificationSource Source { get; }
    }

    internal static class LargeEnemyTargeting
    {
        internal static bool TryClassify(
            Character candidate,
            MjolnirConfig config,
            out LargeEnemyProfile profile)
        {
            profile = default(LargeEnemyProfile);
            // The null check plus Unity's implicit bool test rejects both a null reference and a
            // destroyed object. Dead characters are rejected so they are never classified.
            if (candidate == null || !candidate || candidate.IsDead())
            {
                return false;
            }

            try
            {
                // Clamping to zero keeps negative readings out of the threshold comparisons and
                // out of the stored profile.
                float maxHealth = Mathf.Max(0f, candidate.GetMaxHealth());
                float mass = Mathf.Max(0f, candidate.GetMass());
                LargeEnemyClassificationSource source;
                float size = MeasureBody(candidate, out source);
                bool isBoss = candidate.IsBoss();
                LargeTargetVerdict verdict = LargeTargetAdmission.Classify(
                    size,
                    mass,
                    maxHealth,
                    isBoss,
                    config.LargeEnemyComboSizeThreshold.Value,
                    config.LargeEnemyComboMassThreshold.Value,
                    config.LargeEnemyComboMaxHealthFallback.Value);
                LargeEnemyClassificationSource normalizedSource;
                // Only a Size verdict keeps the measurement source reported by MeasureBody. Boss,
                // heavy and tough verdicts report the reason that admitted the target instead, and
                // any other verdict reports None.
                switch (verdict)
                {
                    case LargeTargetVerdict.Boss:
                        normalizedSource = LargeEnemyClassificationSource.BossClassification;
                        break;
                    case LargeTargetVerdict.Size:
                        normalizedSource = source;
                        break;
                    case LargeTargetVerdict.SubstantialAndHeavy:
                        normalizedSource = LargeEnemyClassificationSource.Mass;
                        break;
                    case LargeTargetVerdict.SubstantialAndTough:
                        normalizedSource = LargeEnemyClassificationSource.MaxHealthFallback;
                        break;
                    default:
                        normalizedSource = LargeEnemyClassificationSource.None;
                        break;
                }
                profile = new LargeEnemyProfile(
                    LargeTargetAdmission.IsLarge(verdict),
                    size,
                    maxHealth,
                    mass,
                    normalizedSource);
                // True means classification ran, not that the enemy is large, so callers must
                // still check IsLarge.
                return true;
            }
            catch (Exception)
            {
                // An exception while reading the character is treated like an invalid candidate:
                // default profile and false.
                profile = default(LargeEnemyProfile);
                return false;
            }
        }

        /// <summary>
        /// Tries measurements in a fixed order: the character's capsule collider, then enabled
        /// non-trigger colliders in active children, then enabled renderers, then the transform's
        /// world scale. A bounds stage is used only if it yields a positive size. The source
        /// reports which stage produced the value.
        /// </summary>
        private static float MeasureBody(Character candidate, out LargeEnemyClassificationSource source)
        {
            CapsuleCollider capsule = candidate.GetCollider();
            if (capsule != null && capsule)
            {
                source = LargeEnemyClassificationSource.BodyCapsule;
                return CapsuleSize(capsule);
            }

            float dimension = 0f;
            Collider[] colliders = candidate.GetComponentsInChildren<Collider>(false);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider current = colliders[i];
                if (current == null || !current || current.isTrigger || !current.enabled)
                {
                    continue;
                }
                // Bounds are world-space boxes, so they already include scale and rotation, and
                // the largest side of any collider wins.
                dimension = Mathf.Max(dimension, LargestDimension(current.bounds.size));
            }
            if (dimension > 0f)
            {
                source = LargeEnemyClassificationSource.ColliderBounds;
                return dimension;
            }

            Renderer[] renderers = candidate.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer current = renderers[i];
                if (current == null || !current || !current.enabled)
                {
                    continue;
                }
                dimension = Mathf.Max(dimension, LargestDimension(current.bounds.size));
            }
            if (dimension > 0f)
            {
                source = LargeEnemyClassificationSource.RendererBounds;
                return dimension;
            }

            Vector3 scale = candidate.transform.lossyScale;
            source = LargeEnemyClassificationSource.CharacterScale;
            // Last resort, so a character at unit scale measures 1.
            return LargestDimension(new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        }

        /// <summary>
        /// Applies world scale to the capsule's local radius and height. Direction 0 is the X axis
        /// and 2 is Z; any other value is treated as Y. Example: direction 1, radius 0.5, height 2,
        /// scale (3,3,3) gives a diameter of 0.5×2×3=3 and a length of 2×3=6, so the result is 6.
        /// </summary>
        private static float CapsuleSize(CapsuleCollider capsule)
        {
            Vector3 scale = capsule.transform.lossyScale;
            float absX = Mathf.Abs(scale.x);
            float absY = Mathf.Abs(scale.y);
            float absZ = Mathf.Abs(scale.z);
            float axial;
            switch (capsule.direction)
            {
                case 0:
                    axial = absX;
                    break;
                case 2:
                    axial = absZ;
                    break;
                default:
                    axial = absY;
                    break;
            }
            float radial;
            switch (capsule.direction)
            {
                case 0:
                    radial = Mathf.Max(absY, absZ);
                    break;
                case 2:
                    radial = Mathf.Max(absX, absY);
                    break;
                default:
                    radial = Mathf.Max(absX, absZ);
                    break;
            }
            // The diameter uses the larger of the two cross-axis scales, so non-uniform scaling
            // never shrinks it below the bigger side.
            float radialSize = Mathf.Abs(capsule.radius) * 2f * radial;
            float axialSize = Mathf.Abs(capsule.height) * axial;
            return Mathf.Max(axialSize, radialSize);
        }

        /// <summary>
        /// A next profile that is not large never qualifies. The multiplier is clamped to at least
        /// 1. Previous values at or below 0.01 count as unmeasured: if both are unmeasured, any
        /// large next wins. Otherwise, growth in either size or health by the multiplier is enough.
        /// Example: multiplier 1.5, previous size 4, next size 6 switches, because 6 ≥ 4×1.5.
        /// </summary>
        internal static bool IsSignificantlyLarger(
            LargeEnemyProfile previous,
            LargeEnemyProfile next,
            MjolnirConfig config)
        {
            if (!next.IsLarge)
            {
                return false;
            }
            float threshold = Mathf.Max(1f, config.LargeEnemyComboSwitchSizeMultiplier.Value);
            bool sizeImproved = previous.EstimatedSize > 0.01f &&
                                next.EstimatedSize >= previous.EstimatedSize * threshold;
            bool healthImproved = previous.MaxHealth > 0.01f &&
                                  next.MaxHealth >= previous.MaxHealth * threshold;
            // && binds tighter than ||, so the two "unmeasured previous" tests form a single
            // alternative.
            return previous.EstimatedSize <= 0.01f &&
                   previous.MaxHealth <= 0.01f ||
                   sizeImproved ||
                   healthImproved;
        }

        /// <summary>
        /// Absolute values keep negative scale components from hiding a large axis.
        /// </summary>
        private static float LargestDimension(Vector3 size)
        {
            return Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
        }
    }
}
