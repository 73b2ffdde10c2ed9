/*
 * Takes over the player's per-tick motion update while a hammer ability moves them. A Harmony
 * prefix on Character.UpdateMotion hands the tick to the lightning-step, flight or leap-pull
 * simulation, in that priority, and returns false to skip the game's own motion. Each takeover
 * path also rewrites the game's fall and movement fields, so later code in the tick does not see
 * walking, running or a stale velocity. Prepare disables the whole patch when the target method
 * cannot be found.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    [HarmonyPatch]
    internal static class MjolnirFlightMotionPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return MjolnirHarmonyGuard.Require(
                "flight motion authority",
                AccessTools.Method(typeof(Character), "UpdateMotion", new[] { typeof(float) }));
        }

        // Owner-local FixedUpdate order is Player.FixedUpdate -> UpdateMotion -> UpdateGroundContact.
        // Replacing UpdateMotion lets the native push-force accumulator be consumed, then supplies the one
        // lethal-height baseline before grounded contact or fall damage can observe airborne altitude.
        [HarmonyPatch(typeof(Character), "UpdateMotion", new[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool DriveFlightMotion(
            Character __instance,
            float dt,
            ref float ___m_maxAirAltitude,
            ref float ___m_lastGroundTouch,
            ref Vector3 ___m_currentVel,
            ref bool ___m_running,
            ref bool ___m_walking,
            ZSyncAnimation ___m_zanim)
        {
            // Non-player characters always keep their normal motion.
            var player = __instance as Player;
            if (player == null)
            {
                return true;
            }

            var abilities = MjolnirAbilityController.Current;
            // A lightning step that claims the tick clears running and walking and shows the
            // falling animation, but leaves m_maxAirAltitude untouched.
            if (abilities != null && abilities.DriveLightningStepMotion(player, dt))
            {
                ___m_lastGroundTouch += dt;
                ___m_currentVel = player.GetVelocity();
                ___m_running = false;
                ___m_walking = false;
                SetFlightAnimation(___m_zanim, false);
                return false;
            }

            var controller = MjolnirFlightController.For(player);
            // With no usable body for flight, vanilla motion is suppressed whether or not Simulate
            // throws.
            if (controller != null && controller.MotionBodyUnavailable)
            {
                try
                {
                    controller.Simulate(dt);
                }
                catch (System.Exception error)
                {
                    controller.AbandonMotion(error);
                }

                SuppressVanillaMotion(player, dt, ref ___m_maxAirAltitude, ref ___m_lastGroundTouch, ref ___m_currentVel, ref ___m_running, ref ___m_walking, ___m_zanim, levitating: false);
                return false;
            }

            // When flight is absent or not owning motion, leap pull gets the tick; if it does not
            // claim it, the game runs normally.
            if (controller == null || !controller.OwnsMotion)
            {
                return DriveLeapPull(player, dt, ref ___m_maxAirAltitude, ref ___m_lastGroundTouch, ref ___m_currentVel);
            }

            try
            {
                controller.Simulate(dt);
            }
            catch (System.Exception error)
            {
                // A failed simulation abandons flight and returns true, so the game moves the
                // player this tick.
                controller.AbandonMotion(error);
                return true;
            }

            // Resetting the airborne high mark to the current height each tick makes later fall
            // measurement start from here, not from the highest point of the flight.
            ___m_maxAirAltitude = player.transform.position.y;
            ___m_lastGroundTouch += dt;
            ___m_currentVel = Vector3.zero;
            ___m_running = false;
            ___m_walking = false;
            SetFlightAnimation(___m_zanim, controller.UsesLevitationPose);
            return false;
        }

        /// <summary>
        /// Same return contract as the prefix: true lets the game run UpdateMotion, false means the
        /// leap pull moved the player. Unlike flight, it leaves running, walking and animation
        /// values as they are.
        /// </summary>
        private static bool DriveLeapPull(
            Player player,
            float dt,
            ref float maxAirAltitude,
            ref float lastGroundTouch,
            ref Vector3 currentVel)
        {
            var leap = MjolnirLeapPull.For(player);
            if (leap == null)
            {
                return true;
            }

            if (leap.MotionBodyUnavailable)
            {
                try
                {
                    leap.Simulate(dt);
                }
                catch (System.Exception error)
                {
                    leap.AbandonMotion(error);
                }

                maxAirAltitude = player.transform.position.y;
                lastGroundTouch += dt;
                currentVel = Vector3.zero;
                return false;
            }

            if (!leap.OwnsMotion)
            {
                return true;
            }

            try
            {
                leap.Simulate(dt);
            }
            catch (System.Exception error)
            {
                leap.AbandonMotion(error);
                return true;
            }

            // Kinetic lightning steps carry their Y motion through Valheim's falling accounting. Only
            // this non-lethal, emitter-owned path establishes a one-frame safe baseline before grounding.
            maxAirAltitude = player.transform.position.y;
            lastGroundTouch += dt;
            currentVel = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Shared write-out for a suppressed tick: fall baseline at current height, ground-touch
        /// timer advanced, movement velocity cleared, run and walk off, airborne animation set.
        /// </summary>
        private static void SuppressVanillaMotion(
            Player player,
            float dt,
            ref float maxAirAltitude,
            ref float lastGroundTouch,
            ref Vector3 currentVel,
            ref bool running,
            ref bool walking,
            ZSyncAnimation animation,
            bool levitating)
        {
            maxAirAltitude = player.transform.position.y;
            lastGroundTouch += dt;
            currentVel = Vector3.zero;
            running = false;
            walking = false;
            SetFlightAnimation(animation, levitating);
        }

        /// <summary>
        /// Zeroes the locomotion blend values and picks a grounded-looking levitation pose or
        /// falling; the flying flag stays false in both cases, and a null animator is skipped.
        /// </summary>
        private static void SetFlightAnimation(ZSyncAnimation animation, bool levitating)
        {
            if (animation == null)
            {
                return;
            }

            animation.SetFloat("forward_speed", 0f);
            animation.SetFloat("sideway_speed", 0f);
            animation.SetFloat("turn_speed", 0f);
            animation.SetBool("onGround", levitating);
            animation.SetBool("flying", false);
            animation.SetBool("falling", !levitating);
            animation.SetBool("crouching", false);
        }
    }
}
