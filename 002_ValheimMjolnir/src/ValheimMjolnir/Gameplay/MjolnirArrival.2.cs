/*
 * Brings the hammer down from the sky a short step ahead of the player. Bind must run before
 * TryBegin, and Unbind makes TryBegin fail. TryBegin checks the bound settings, the player, the
 * world and the registered item prefab, then finds solid ground for the impact and hands off to
 * MjolnirArrivalDescent.Begin. When the device can draw, that component moves a hammer visual from
 * LaunchPoint down to the impact over FallSeconds. On landing it calls Strike (dig the crater and
 * find the settled ground), Seat (drop, plant and save the real item) and Impact (thunder and
 * effects), then destroys itself. Headless, or if building the descent fails, Strike and Seat run
 * at once and Impact is not played.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using Jotunn.Managers;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Heavenfall: called to you, Mjolnir comes down from the sky and lands a short step ahead of you.
    /// The descent is drawn where the graphics device can draw; otherwise the hammer strikes and is
    /// seated at once.
    /// </summary>
    internal static class MjolnirArrival
    {
        private const float ImpactDistance = 5.5f;
        private const float LaunchHeight = 55f;
        private const float DescentSeconds = 1.15f;
        private const float SpinDegreesPerSecond = 260f;
        private const float CraterRadius = 4.5f;
        private const float CraterDepth = 0.85f;
        private const float SeatHeight = 0.25f;

        /// <summary>
        /// RaycastNonAlloc fills this reused buffer, so at most 16 hits are considered per probe.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];
        private static MjolnirConfig configuration;
        private static ManualLogSource log;

        internal static bool IsAvailable => configuration != null && log != null;

        internal static void Bind(MjolnirConfig config, ManualLogSource logger)
        {
            configuration = config;
            log = logger;
        }

        internal static void Unbind()
        {
            configuration = null;
            log = null;
        }

        internal static bool TryBegin(Player player, out string message)
        {
            // The statics are read once, so the checks and the later calls all use the same pair.
            MjolnirConfig currentConfiguration = configuration;
            ManualLogSource currentLog = log;

            if (currentConfiguration == null || currentLog == null)
            {
                message = "Mjolnir gameplay is not initialized; no hammer can be called.";
                return false;
            }

            if (player == null)
            {
                message = "Mjolnir needs a loaded character to arrive to.";
                return false;
            }

            if (ZNetScene.instance == null)
            {
                message = "Mjolnir needs a loaded world to arrive in.";
                return false;
            }

            // Only the prefab's ItemDrop is needed. Seat later drops a fresh item from its
            // m_itemData.
            GameObject hammerPrefab = PrefabManager.Instance.GetPrefab("Jalledex_Mjolnir_Item");
            ItemDrop prefabDrop = hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>() : null;

            if (prefabDrop == null)
            {
                message = "The Mjolnir item prefab is not registered; check the log for a registration failure.";
                return false;
            }

            if (!TryResolveImpact(player, out Vector3 impact))
            {
                message = "Mjolnir could not find solid ground to strike near you.";
                return false;
            }

            try
            {
                // A failed on-screen message is only logged; the arrival still goes ahead.
                player.Message(MessageHud.MessageType.Center, "$msg_mjolnir_arrival", 0, null, false);
            }
            catch (Exception e)
            {
                currentLog.LogWarning("Mjolnir arrival could not announce itself: " + e.Message);
            }

            // The descent starts before success is returned, and whether it drew or fell back is
            // not reported to the caller.
            MjolnirArrivalDescent.Begin(prefabDrop, impact, currentConfiguration, currentLog);
            currentLog.LogInfo($"Mjolnir was called from the sky onto ({impact.x:0.0}, {impact.y:0.0}, {impact.z:0.0}).");
            message = $"Mjolnir is coming. It strikes at ({impact.x:0}, {impact.z:0}).";
            // Already holding this world's hammer only adds a warning to the message; the arrival
            // still proceeds.
            if (MjolnirActiveRegistry.Current?.TryGetLegitimatelyOwnedToken(player, out _) ?? false)
            {
                message += "\n  You already hold this world's Mjolnir; the arriving copy will be quarantined as a duplicate. Use 'mjolnir reset' to replace a lost one.";
            }
            return true;
        }

        /// <summary>
        /// Called to you: project your own forward onto level ground a short step ahead.
        /// Falls back to landing where you stand over a void.
        /// </summary>
        private static bool TryResolveImpact(Player player, out Vector3 impact)
        {
            // Looking straight up or down leaves almost no flat forward, so world forward (+Z) is
            // used instead.
            Vector3 flat = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;

            // Tries 5.5 m ahead first, then the player's own position.
            return TryResolveGround(player.transform.position + flat * ImpactDistance, player.transform, out impact)
                || TryResolveGround(player.transform.position, player.transform, out impact);
        }

        /// <summary>
        /// The nearest walkable surface under the probe, skipping creatures, dropped items and the
        /// ignored hierarchy; falls back to the zone's ground height.
        /// </summary>
        private static bool TryResolveGround(Vector3 probe, Transform ignore, out Vector3 ground)
        {
            ground = probe;
            // The ray starts 40 m above the probe and runs 120 m, so it reaches 80 m below. The
            // mask skips layer 2, Unity's built-in Ignore Raycast layer.
            int hitCount = Physics.RaycastNonAlloc(probe + Vector3.up * 40f, Vector3.down, GroundHits, 120f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = GroundHits[i];
                // Hits are not assumed to be in order, so the nearest one is tracked by hand.
                // Normals with y below 0.35 are surfaces steeper than about 69.5 degrees and are
                // skipped.
                if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.35f) continue;
                // Skips the player's own colliders, so the hammer cannot land on the caller.
                if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
                // Creatures and dropped items are not ground.
                if (hit.collider.GetComponentInParent<Character>() != null || hit.collider.GetComponentInParent<ItemDrop>() != null) continue;

                nearest = hit.distance;
                ground = hit.point;
            }

            // nearest stays at MaxValue only when no hit was accepted.
            if (nearest < float.MaxValue) return true;

            ZoneSystem zoneSystem = ZoneSystem.instance;
            // Without a usable hit, the zone's terrain height under the probe is used.
            if (zoneSystem != null && zoneSystem.GetGroundHeight(probe, out float height))
            {
                ground = new Vector3(probe.x, height, probe.z);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Digs the crater at the impact and returns the ground the hammer rests on afterwards.
        /// </summary>
        internal static Vector3 Strike(Vector3 impact, Transform ignore, ManualLogSource logger)
        {
            // Starts at the impact, so any failure returns the original point.
            Vector3 resting = impact;
            try
            {
                Vector3 settled;

                // The ground is probed again only when the crater was created, to seat the hammer
                // on the lowered surface. If that probe fails, the impact point is kept.
                if (MjolnirTerrainCrater.TryCreate(resting, SlamCraterPolicy.Build(CraterRadius, CraterDepth, 1f))
                    && TryResolveGround(resting, ignore, out settled))
                    resting = settled;
            }
            catch (Exception e)
            {
                logger.LogWarning("Mjolnir arrival could not dig its crater: " + e.Message);
            }

            return resting;
        }

        /// <summary>
        /// Drops the hammer upright at the landing point, plants it and saves it to its ZDO.
        /// </summary>
        internal static void Seat(ItemDrop prefabDrop, Vector3 point, float yawDegrees, ManualLogSource logger)
        {
            try
            {
                // The yaw lets the planted hammer keep the spin angle the descent ended on.
                Quaternion rotation = MjolnirPlantedPose.Upright(prefabDrop.gameObject, yawDegrees);
                // Dropped 0.25 m above the point, the same height at which the descent's final
                // frame ends.
                ItemDrop planted = ItemDrop.DropItem(prefabDrop.m_itemData, 1, point + Vector3.up * SeatHeight, rotation);

                if (planted == null) { logger.LogError("Mjolnir arrival landed but the hammer could not be created."); return; }

                MjolnirDropCollision.Ensure(planted.gameObject, null);
                MjolnirPlantedPose.Plant(planted.gameObject);

                ZNetView view = planted.GetComponent<ZNetView>();
                // The item data is written to the ZDO only when this client owns a valid view.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    ItemDrop.SaveToZDO(planted.m_itemData, view.GetZDO(), -1);
                }
            }
            catch (Exception e)
            {
                logger.LogError($"Mjolnir arrival landed but the hammer could not be created: {e}");
            }
        }

        /// <summary>Thunder and ground impact at the strike point.</summary>
        internal static void Impact(Vector3 point, MjolnirConfig config, ManualLogSource logger)
        {
            try { MjolnirAudio.PlayHeavenfallLanding(point, config, 1f); }
            catch (Exception e) { logger.LogWarning("Mjolnir arrival thunder failed: " + e.Message); }

            try
            {
                MjolnirEffects.CreateSlamImpact(point, Vector3.up, config, false);
                // The bolt runs from launch height down to the resting point.
                MjolnirEffects.CreateLightningBolt(point + Vector3.up * LaunchHeight, point, config, 1.7f);
                MjolnirEffects.Shake(point, 60f, 1.6f, config);
            }
            catch (Exception e) { logger.LogWarning("Mjolnir arrival impact presentation failed: " + e.Message); }
        }

        /// <summary>
        /// Strike ground right away, ahead of the descending model: the bolt telegraphs exactly where
        /// the hammer is about to land, which is what makes the arrival readable rather than
        /// arbitrary.
        /// </summary>
        internal static void Telegraph(Vector3 impact, Vector3 launch, MjolnirConfig config, ManualLogSource logger)
        {
            try
            {
                MjolnirEffects.CreateLightningBolt(launch, impact, config, 1.4f);
            }
            catch (Exception e)
            {
                logger.LogWarning("Mjolnir arrival telegraph failed: " + e.Message);
            }
        }

        internal static Vector3 LaunchPoint(Vector3 impact)
        {
            return impact + Vector3.up * LaunchHeight;
        }

        /// <summary>False where the graphics device cannot draw (headless).</summary>
        internal static bool CanDraw
        {
            // The Null device type is what Unity reports without a graphics device.
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        /// <summary>Total descent time in seconds.</summary>
        internal static float FallSeconds
        {
            get { return DescentSeconds; }
        }

        /// <summary>Degrees of spin per second on the way down.</summary>
        internal static float SpinRate
        {
            get { return SpinDegreesPerSecond; }
        }

        /// <summary>Height above the ground at which the hammer is seated.</summary>
        internal static float RestHeight
        {
            get { return SeatHeight; }
        }
    }

    /// <summary>
    /// The drawn descent: the hammer model falls from the launch point to the impact, spinning,
    /// then strikes, is seated and plays its impact.
    /// </summary>
    internal sealed class MjolnirArrivalDescent : MonoBehaviour
    {
        private MjolnirConfig config;
        private ManualLogSource logger;
        private ItemDrop prefabDrop;
        private Transform caller;
        private Vector3 launch;
        private Vector3 impact;
        /// <summary>
        /// Downward-facing base rotation that the spin in Update is applied on top of.
        /// </summary>
        private Quaternion aligned = Quaternion.identity;
        private float elapsed;
        private bool landed;

        /// <summary>
        /// Either starts a drawn descent or, headless, strikes and seats the hammer at once.
        /// </summary>
        internal static void Begin(ItemDrop prefabDrop, Vector3 impact, MjolnirConfig config, ManualLogSource logger)
        {
            if (!MjolnirArrival.CanDraw)
            {
                // The headless path skips Impact, so it plays no thunder or effects.
                Vector3 resting = MjolnirArrival.Strike(impact, PlayerTransform(), logger);
                MjolnirArrival.Seat(prefabDrop, resting, 0f, logger);
                return;
            }

            // Created outside the try, so the catch can destroy a half-built descent.
            GameObject gameObject = new GameObject("Jalledex_Mjolnir_Arrival");

            try
            {
                Vector3 launch = MjolnirArrival.LaunchPoint(impact);

                gameObject.transform.position = launch;

                MjolnirArrivalDescent descent = gameObject.AddComponent<MjolnirArrivalDescent>();

                descent.config = config;

                descent.logger = logger;

                descent.prefabDrop = prefabDrop;

                descent.caller = PlayerTransform();

                descent.launch = launch;

                descent.impact = impact;

                descent.aligned = new FlightOrientation(config).AlignStraight(Quaternion.identity, Vector3.down);

                gameObject.transform.rotation = descent.aligned;

                MjolnirHammerVisual.Attach(prefabDrop.gameObject, gameObject.transform);
                MjolnirLightningTrailEmitter.AttachToHammer(gameObject, config);
                MjolnirEffects.AddSummonLightningTrail(gameObject, config);
                // The telegraph bolt strikes at once, ahead of the falling model.
                MjolnirArrival.Telegraph(impact, launch, config, logger);
            }
            catch (Exception e)
            {
                logger.LogError($"Mjolnir arrival could not build its descent: {e}");
                // After cleanup, it falls back to the same immediate strike and seat as the
                // headless path.
                Destroy(gameObject);
                Vector3 resting = MjolnirArrival.Strike(impact, PlayerTransform(), logger);
                MjolnirArrival.Seat(prefabDrop, resting, 0f, logger);
            }
        }

        private static Transform PlayerTransform()
        {
            Player player = Player.m_localPlayer;
            return player != null ? player.transform : null;
        }

        private void Update()
        {
            if (landed) return;

            elapsed += Time.deltaTime;
            // The divisor is floored at 0.05 s so the fraction stays defined.
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, MjolnirArrival.FallSeconds));
            // Quadratic easing: halfway through the time, the hammer has covered only a quarter of
            // the drop and then speeds up.
            float eased = progress * progress;

            // Ends at RestHeight above the impact, where Seat places the real item.
            transform.position = Vector3.Lerp(launch, impact + Vector3.up * MjolnirArrival.RestHeight, eased);
            // Spins about world up at 260 degrees per second. Over the full 1.15 s that is about
            // 299 degrees.
            transform.rotation = Quaternion.AngleAxis(elapsed * MjolnirArrival.SpinRate, Vector3.up) * aligned;

            if (progress >= 1f)
            {
                Land();
            }
        }

        private void Land()
        {
            // Set before the strike, so a later Update returns early before Destroy takes effect.
            landed = true;
            Vector3 resting = MjolnirArrival.Strike(impact, caller, logger);
            // elapsed can run slightly past FallSeconds on the last frame, so the seat yaw follows
            // the actual spin.
            MjolnirArrival.Seat(prefabDrop, resting, elapsed * MjolnirArrival.SpinRate, logger);
            MjolnirArrival.Impact(resting, config, logger);
            Destroy(gameObject);
        }

        /// <summary>
        /// Runs after a normal landing and after the failure path's Destroy alike.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                MjolnirEffects.RemoveSummonLightningTrail(gameObject);
            }
            catch (Exception)
            {
                // Trail cleanup is best effort.
            }
        }
    }
}
