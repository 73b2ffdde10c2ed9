/*
 * Animates a hammer visual falling from the launch point onto the impact point, then lands it.
 * Begin creates an object carrying this component, the hammer visual and the lightning trails, and
 * fires the telegraph bolt. Without a graphics device, or if building the descent throws, the item
 * is struck and seated at once instead. Update advances the fall every frame and calls Land once
 * at the end, which strikes, seats, plays the impact and destroys the object.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// The descent that gives the summon its drama: a hammer visual leaves the sky above the
    /// already resolved impact point and is animated the whole way down, after which the
    /// strike, the real item and the impact effects follow. Without a graphics device the
    /// strike and item happen at once.
    /// </summary>
    internal sealed class MjolnirArrivalDescent : MonoBehaviour
    {
        private MjolnirConfig config;
        private ManualLogSource logger;
        private ItemDrop prefabDrop;
        private Quaternion aligned = Quaternion.identity;
        /// <summary>
        /// Player transform captured at Begin and passed to Strike, so ground hits on the player
        /// are ignored.
        /// </summary>
        private Transform caller;
        private Vector3 launch;
        private Vector3 impact;
        private float elapsed;
        private bool landed;

        internal static void Begin(ItemDrop prefabDrop, Vector3 impact,
            MjolnirConfig config, ManualLogSource logger)
        {
            if (!MjolnirArrival.CanDraw)
            {
                Vector3 headless = MjolnirArrival.Strike(impact, PlayerTransform(), logger);
                MjolnirArrival.Seat(prefabDrop, headless, 0f, logger);
                return;
            }

            GameObject descent = new GameObject("Jalledex_Mjolnir_Arrival");
            try
            {
                Vector3 position = MjolnirArrival.LaunchPoint(impact);
                descent.transform.position = position;
                MjolnirArrivalDescent component = descent.AddComponent<MjolnirArrivalDescent>();
                component.config = config;
                component.logger = logger;
                component.prefabDrop = prefabDrop;
                component.caller = PlayerTransform();
                component.launch = position;
                component.impact = impact;
                component.aligned = new FlightOrientation(config)
                    .AlignStraight(Quaternion.identity, Vector3.down);
                descent.transform.rotation = component.aligned;

                MjolnirHammerVisual.Attach(prefabDrop.gameObject, descent.transform);
                MjolnirLightningTrailEmitter.AttachToHammer(descent, config);
                MjolnirEffects.AddSummonLightningTrail(descent, config);
                MjolnirArrival.Telegraph(impact, position, config, logger);
            }
            catch (Exception exception)
            {
                logger.LogError($"Mjolnir arrival could not build its descent: {exception}");
                // The partly built object is destroyed before the item is seated directly, so no
                // stray visual is left behind.
                UnityEngine.Object.Destroy(descent);
                Vector3 fallback = MjolnirArrival.Strike(impact, PlayerTransform(), logger);
                MjolnirArrival.Seat(prefabDrop, fallback, 0f, logger);
            }
        }

        private static Transform PlayerTransform()
        {
            Player player = Player.m_localPlayer;
            return player != null && player ? player.transform : null;
        }

        private void Update()
        {
            if (landed) return;

            elapsed += Time.deltaTime;
            // Progress runs from 0 to 1 over the fall time. Squaring it makes the fall speed up,
            // so at half the time the hammer has covered a quarter of the drop.
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(.05f, MjolnirArrival.FallSeconds));
            float eased = progress * progress;

            Vector3 descended = Vector3.Lerp(launch,
                impact + Vector3.up * MjolnirArrival.RestHeight, eased);
            transform.position = descended;
            // The spin angle grows with elapsed time around world up and is applied on top of the
            // downward alignment.
            transform.rotation = Quaternion.AngleAxis(
                elapsed * MjolnirArrival.SpinRate, Vector3.up) * aligned;

            // The landed flag set in Land stops later frames from landing a second time.
            if (progress >= 1f) Land();
        }

        private void Land()
        {
            landed = true;
            Vector3 struck = MjolnirArrival.Strike(impact, caller, logger);
            // The final spin angle is passed as yaw, so the item faces the way the visual last
            // pointed.
            MjolnirArrival.Seat(prefabDrop, struck,
                elapsed * MjolnirArrival.SpinRate, logger);
            MjolnirArrival.Impact(struck, config, logger);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            try
            {
                // Exceptions while removing the trail are ignored during teardown.
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
            }
            catch (Exception)
            {
            }
        }
    }
}
