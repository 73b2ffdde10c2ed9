/*
 * A Harmony prefix on Character.UpdateMotion that lets the mod's lightning step, flight controller
 * or leap pull replace a player's motion step for one tick. DriveFlightMotion tries them in that
 * priority order. When one takes over, it returns false to skip the original and writes the
 * character's tracked air altitude, ground-touch timer, velocity and gait flags, plus animator
 * parameters, so vanilla state matches an airborne player. MjolnirHarmonyGuard lets the patch
 * class switch itself off when its target method cannot be found.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    internal static class MjolnirHarmonyGuard
    {
        /// <summary>
        /// Returns false at the first null target and logs which feature group was dropped. An
        /// empty target list passes.
        /// </summary>
        internal static bool Require(string feature, params MethodBase[] targets)
        {
            for (int index = 0; index < targets.Length; index++)
            {
                if (targets[index] == null)
                {
                    Debug.LogWarning($"Valheim Mjolnir disabled the {feature} patch group because a required game method is unavailable.");
                    return false;
                }
            }

            return true;
        }
    }

    [HarmonyPatch]
    internal static class MjolnirFlightMotionPatch
    {
        /// <summary>
        /// Harmony skips the whole patch class when Prepare returns false, so a missing
        /// UpdateMotion(float) disables this group instead of failing patching.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return MjolnirHarmonyGuard.Require(
                "flight motion authority",
                AccessTools.Method(typeof(Character), "UpdateMotion", new[] { typeof(float) }));
        }

        /// <summary>
        /// The triple-underscore parameters are Harmony field injections, so ref writes go straight
        /// into the character's private fields. Returning true runs the original method; returning
        /// false skips it.
        /// </summary>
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
            // Characters that are not players always use vanilla motion.
            if (!(__instance is Player player))
            {
                return true;
            }

            var abilities = MjolnirAbilityController.Current;
            // The lightning step takes precedence over both flight and leap.
            if (abilities?.DriveLightningStepMotion(player, dt) == true)
            {
                ___m_lastGroundTouch += dt;
                ___m_currentVel = player.GetVelocity();
                ___m_running = false;
                ___m_walking = false;
                SetFlightAnimation(___m_zanim, false);
                return false;
            }

            var controller = MjolnirFlightController.For(player);
            // With no dynamic body the controller still simulates, and vanilla motion is
            // suppressed even if the simulation throws, so the game does not move a kinematic or
            // missing body this tick.
            if (controller != null && controller.MotionBodyUnavailable)
            {
                try
                {
                    controller.Simulate(dt);
                }
                catch (System.Exception exception)
                {
                    controller.AbandonMotion(exception);
                }

                SuppressVanillaMotion(
                    player,
                    dt,
                    ref ___m_maxAirAltitude,
                    ref ___m_lastGroundTouch,
                    ref ___m_currentVel,
                    ref ___m_running,
                    ref ___m_walking,
                    ___m_zanim,
                    levitating: false);
                return false;
            }

            // When flight does not own motion, the leap pull gets its turn, and its result decides
            // whether vanilla motion runs.
            if (controller == null || !controller.OwnsMotion)
            {
                return DriveLeapPull(
                    player,
                    dt,
                    ref ___m_maxAirAltitude,
                    ref ___m_lastGroundTouch,
                    ref ___m_currentVel);
            }

            try
            {
                controller.Simulate(dt);
            }
            catch (System.Exception exception)
            {
                // A simulation failure abandons flight and falls back to vanilla motion for this
                // same tick.
                controller.AbandonMotion(exception);
                return true;
            }

            // Pinning the tracked maximum air altitude to the current height and adding to the
            // time since ground touch keeps the game's airborne bookkeeping as if the player
            // hovered here. Velocity is zeroed because the controller moves the body itself.
            ___m_maxAirAltitude = player.transform.position.y;
            ___m_lastGroundTouch += dt;
            ___m_currentVel = Vector3.zero;
            ___m_running = false;
            ___m_walking = false;
            SetFlightAnimation(___m_zanim, controller.UsesLevitationPose);
            return false;
        }

        private static bool DriveLeapPull(
            Player player,
            float dt,
            ref float maxAirAltitude,
            ref float lastGroundTouch,
            ref Vector3 currentVelocity)
        {
            // Returns true (vanilla motion) when no running leap exists for this player. Unlike
            // flight, this path leaves gait flags and animator parameters alone.
            MjolnirLeapPull leap = MjolnirLeapPull.For(player);
            if (leap == null)
            {
                return true;
            }

            // Simulating with an unavailable body ends the leap, because Simulate's validity check
            // rejects a missing or kinematic body. Vanilla motion is still skipped this tick.
            if (leap.MotionBodyUnavailable)
            {
                try
                {
                    leap.Simulate(dt);
                }
                catch (System.Exception exception)
                {
                    leap.AbandonMotion(exception);
                }

                maxAirAltitude = player.transform.position.y;
                lastGroundTouch += dt;
                currentVelocity = Vector3.zero;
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
            catch (System.Exception exception)
            {
                leap.AbandonMotion(exception);
                return true;
            }

            maxAirAltitude = player.transform.position.y;
            lastGroundTouch += dt;
            currentVelocity = Vector3.zero;
            return false;
        }
        private static void SuppressVanillaMotion(
            Player player,
            float dt,
            ref float maxAirAltitude,
            ref float lastGroundTouch,
            ref Vector3 currentVelocity,
            ref bool running,
            ref bool walking,
            ZSyncAnimation animation,
            bool levitating)
        {
            maxAirAltitude = player.transform.position.y;
            lastGroundTouch += dt;
            currentVelocity = Vector3.zero;
            running = false;
            walking = false;
            SetFlightAnimation(animation, levitating);
        }
        /// <summary>
        /// Levitation shows a grounded, non-falling pose. Every other takeover shows falling.
        /// Speeds are zeroed and flying is false in both cases.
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
