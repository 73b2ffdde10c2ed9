/*
 * Summons the hammer item from the sky. TryBegin checks that gameplay is bound, that a player and
 * a world are loaded and that the item prefab is registered. It then picks an impact point on
 * nearby ground, announces it and hands off to MjolnirArrivalDescent. The descent calls back into
 * Strike to dig a crater and re-find the ground, Seat to create and plant the real item, and
 * Impact for thunder, lightning and shake. Bind must run before TryBegin succeeds.
 */
using System;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Summon the hammer with a cinematic strike from the sky onto solid ground near the player.
    /// </summary>
    internal static class MjolnirArrival
    {
        /// <summary>
        /// Distance ahead of the player, along the flattened facing direction, where the strike
        /// first tries to land.
        /// </summary>
        private const float ImpactDistance = 5.5f;
        /// <summary>
        /// Height above the impact from which the descent starts and the landing bolt is drawn.
        /// </summary>
        private const float LaunchHeight = 55f;
        private const float DescentSeconds = 1.15f;
        private const float SpinDegreesPerSecond = 260f;
        private const float CraterRadius = 4.5f;
        private const float CraterDepth = .85f;
        /// <summary>
        /// Height above the resolved ground at which the item is dropped and the descent comes to
        /// rest.
        /// </summary>
        private const float SeatHeight = .25f;

        private static MjolnirConfig configuration;
        private static ManualLogSource log;
        /// <summary>
        /// A single buffer reused by every ground cast. Hits beyond 16 are dropped, and each cast
        /// overwrites the results of the previous one.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];

        internal static bool IsAvailable => configuration != null && log != null;

        /// <summary>
        /// False for the null graphics device, as in a headless process. The descent uses it to
        /// skip the animation.
        /// </summary>
        internal static bool CanDraw =>
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        internal static float FallSeconds => DescentSeconds;
        internal static float SpinRate => SpinDegreesPerSecond;
        internal static float RestHeight => SeatHeight;

        internal static void Bind(MjolnirConfig config, ManualLogSource logger)
        {
            configuration = config;
            log = logger;
        }

        /// <summary>Forget cached bindings across plugin reload/profile replacement.</summary>
        internal static void Unbind()
        {
            configuration = null;
            log = null;
        }

        /// <summary>
        /// Begin the cinematic. Returns false with a player-readable reason when no strike is
        /// possible (no world, no item, or nowhere within reach).
        /// </summary>
        internal static bool TryBegin(Player player, out string message)
        {
            // Copying the static bindings into locals keeps them fixed for the rest of this call,
            // even if Unbind runs.
            MjolnirConfig config = configuration;
            ManualLogSource logger = log;
            if (config == null || logger == null)
            {
                message = "Mjolnir gameplay is not initialized; no hammer can be called.";
                return false;
            }
            if (player == null || !player) { message = "Mjolnir needs a loaded character to arrive to."; return false; }
            if (ZNetScene.instance == null) { message = "Mjolnir needs a loaded world to arrive in."; return false; }

            PrefabManager prefabs = PrefabManager.Instance;
            GameObject prefab = prefabs.GetPrefab("FIT_Mjolnir");
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { message = "The Mjolnir item prefab is not registered; check the log for a registration failure."; return false; }

            // Ground is resolved before any announcement, so a failed search produces only the
            // returned message.
            if (!TryResolveImpact(player, out Vector3 impact)) { message = "Mjolnir could not find solid ground to strike near you."; return false; }

            try
            {
                // A failure to show the centre message is logged but does not stop the summon.
                player.Message(MessageHud.MessageType.Center, "$msg_mjolnir_arrival", 0, null, false);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir arrival could not announce itself: " + exception.Message);
            }
            MjolnirArrivalDescent.Begin(drop, impact, config, logger);
            logger.LogInfo(string.Format("Mjolnir was called from the sky onto ({0:0.0}, {1:0.0}, {2:0.0}).",
                impact.x, impact.y, impact.z));
            // Coordinates are rounded to whole metres. For example, an impact at (12.4, 30, -7.6)
            // reads as (12, -8).
            message = string.Format("Mjolnir is coming. It strikes at ({0:0}, {1:0}).", impact.x, impact.z);
            MjolnirActiveRegistry registry = MjolnirActiveRegistry.Current;
            // A player who already holds a registered hammer still gets the strike. The message
            // only warns about the duplicate.
            if (registry != null && registry.TryGetLegitimatelyOwnedToken(player, out _))
            {
                message += "\n  You already hold this world's Mjolnir; the arriving copy will be quarantined as a duplicate. Use 'mjolnir reset' to replace a lost one.";
            }
            return true;
        }

        private static bool TryResolveImpact(Player player, out Vector3 impact)
        {
            // Flattening keeps the probe level. If the player faces almost straight up or down,
            // the flattened vector is near zero, so world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            forward = forward.sqrMagnitude > .0001f ? forward.normalized : Vector3.forward;

            // Prefer 5.5 m out. If that column has nothing (cliff edge, hole, water), fall
            // back to the feet rather than refusing the summon.
            return TryResolveGround(player.transform.position + forward * ImpactDistance, player.transform, out impact)
                || TryResolveGround(player.transform.position, player.transform, out impact);
        }

        /// <summary>
        /// Find walkable ground in a 120 m column cast down from 40 m above a probe. Collision
        /// geometry is probed first; the terrain heightmap is the fallback for open fields,
        /// where no collider exists.
        /// </summary>
        private static bool TryResolveGround(Vector3 probe, Transform ignore, out Vector3 ground)
        {
            ground = probe;
            const float Reach = 120f;
            // The cast starts 40 m above the probe and runs 120 m down. It therefore covers ground
            // from 40 m above to 80 m below the probe's height.
            int count = Physics.RaycastNonAlloc(
                probe + Vector3.up * 40f,
                Vector3.down, GroundHits, Reach, ~4, QueryTriggerInteraction.Ignore);

            float best = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = GroundHits[index];
                // Keeps the nearest hit whose surface faces mostly upward; a normal y below 0.35
                // rejects walls and steep slopes. Hits on the caller, on any character or on any
                // item drop are skipped.
                if (hit.collider == null || hit.distance >= best || hit.normal.y < .35f) continue;
                if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                if (hit.collider.GetComponentInParent<ItemDrop>() != null) continue;

                best = hit.distance;
                ground = hit.point;
            }
            if (best < float.MaxValue) return true;

            ZoneSystem zone = ZoneSystem.instance;
            // The heightmap fallback keeps the probe's x and z and supplies only the height.
            if (zone != null && zone.GetGroundHeight(probe, out float height))
            {
                ground = new Vector3(probe.x, height, probe.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Digs the crater at the impact point and returns the ground re-resolved after it.
        /// </summary>
        internal static Vector3 Strike(Vector3 impact, Transform ignore, ManualLogSource logger)
        {
            Vector3 point = impact;
            try
            {
                // Ground is re-resolved after digging because the crater lowers the surface. If no
                // crater is made, no ground is found or an exception occurs, the original impact
                // point is returned.
                if (MjolnirTerrainCrater.TryCreate(point, SlamCraterPolicy.Build(
                    CraterRadius, CraterDepth, 1f))
                    && TryResolveGround(point, ignore, out Vector3 answered))
                    point = answered;
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir arrival could not dig its crater: " + exception.Message);
            }
            return point;
        }

        internal static void Seat(ItemDrop prefabDrop, Vector3 point, float yawDegrees, ManualLogSource logger)
        {
            try
            {
                Quaternion rotation = MjolnirPlantedPose.Upright(prefabDrop.gameObject, yawDegrees);
                // The item is spawned just above the ground, using the upright planted pose turned
                // by the given yaw.
                ItemDrop created = ItemDrop.DropItem(
                    prefabDrop.m_itemData, 1, point + Vector3.up * SeatHeight, rotation);
                if (created == null || !created)
                {
                    logger.LogError("Mjolnir arrival landed but the hammer could not be created.");
                    return;
                }
                MjolnirDropCollision.Ensure(created.gameObject, null);
                MjolnirPlantedPose.Plant(created.gameObject);
                ZNetView view = created.GetComponent<ZNetView>();
                // Only the owning instance writes the item data into the networked object.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    ItemDrop.SaveToZDO(created.m_itemData, view.GetZDO(), -1);
                }
            }
            catch (Exception exception)
            {
                logger.LogError($"Mjolnir arrival landed but the hammer could not be created: {exception}");
            }
        }

        internal static void Impact(Vector3 point, MjolnirConfig config, ManualLogSource logger)
        {
            // Sound and visuals are wrapped separately, so a failure in one does not suppress the
            // other.
            try
            {
                MjolnirAudio.PlayHeavenfallLanding(point, config, 1f);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir arrival thunder failed: " + exception.Message);
            }
            try
            {
                MjolnirEffects.CreateSlamImpact(point, Vector3.up, config, false);
                MjolnirEffects.CreateLightningBolt(point + Vector3.up * LaunchHeight, point,
                    config, 1.7f);
                MjolnirEffects.Shake(point, 60f, 1.6f, config);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir arrival impact presentation failed: " + exception.Message);
            }
        }

        internal static void Telegraph(Vector3 impact, Vector3 launch, MjolnirConfig config,
            ManualLogSource logger)
        {
            try
            {
                MjolnirEffects.CreateLightningBolt(launch, impact, config, 1.4f);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Mjolnir arrival telegraph failed: " + exception.Message);
            }
        }

        internal static Vector3 LaunchPoint(Vector3 impact)
        {
            return impact + Vector3.up * LaunchHeight;
        }
    }
}
