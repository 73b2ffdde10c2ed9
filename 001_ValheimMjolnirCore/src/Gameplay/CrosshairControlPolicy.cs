/*
 * Time and stamina rules for the crosshair hold action. Every timestamp is compared against the
 * caller's own now value. Locking out and stamina gating combine in CanActivate, and tick and
 * lockout deadlines are computed from now.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    public static class CrosshairControlPolicy
    {
        public const float StaminaTickInterval = 0.5f;

        /// <summary>
        /// A negative threshold counts as zero, so any non-negative hold qualifies.
        /// </summary>
        public static bool IsManipulationHold(
            float heldSeconds,
            float holdThreshold)
        {
            return heldSeconds >= Math.Max(0f, holdThreshold);
        }

        public static bool IsStaminaTickDue(
            float now,
            float nextTickAt)
        {
            return now >= nextTickAt;
        }

        /// <summary>
        /// Schedules from the current time, not from the previous deadline, so a late check never
        /// produces catch-up ticks.
        /// </summary>
        public static float NextStaminaTick(float now)
        {
            return now + StaminaTickInterval;
        }

        /// <summary>
        /// Strict comparison: at exactly lockoutUntil the lockout is already over.
        /// </summary>
        public static bool IsLockedOut(
            float now,
            float lockoutUntil)
        {
            return now < lockoutUntil;
        }

        public static bool HasActivationStamina(
            float stamina,
            float minimumStamina)
        {
            return stamina >= Math.Max(0f, minimumStamina);
        }

        public static bool CanActivate(
            float now,
            float lockoutUntil,
            float stamina,
            float minimumStamina)
        {
            return !IsLockedOut(now, lockoutUntil)
                && HasActivationStamina(stamina, minimumStamina);
        }

        public static float ExhaustionLockoutUntil(
            float now,
            float lockoutSeconds)
        {
            return now + Math.Max(0f, lockoutSeconds);
        }
    }
}
