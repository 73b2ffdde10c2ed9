/*
 * A one-shot spear of lightning along the camera crosshair. Start casts a single ray and stops it
 * at the nearest blocking surface that is not part of a character. It damages each hostile
 * character along the ray up to that point once, then blasts the endpoint while sparing anyone
 * already pierced. IsActive is always false and the per-frame hooks are empty, so all the work
 * happens inside Start. The struck set links the piercing and blast steps and is cleared at each
 * start and on ForceCleanup.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class ThunderSpearAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.thunderspear";
        /// <summary>
        /// Instance IDs of characters pierced in the current cast. It stops a character with
        /// several colliders from being hit twice and is read by the blast filter to exclude them.
        /// </summary>
        private readonly HashSet<int> struck = new HashSet<int>();
        public string Id => AbilityId;
        public bool IsActive => false;

        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            // The double null test also rejects a destroyed Unity object. The player must be the
            // current flight owner.
            return player != null && player && context.Config.EnableThunderSpear.Value && context.Host.FlightOwner == player &&
                AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true);
        }

        /// <summary>
        /// Cheap refusals come first. Stamina and cooldown are charged only once a crosshair ray
        /// exists, and before any damage, so they stay spent even if resolution throws.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableThunderSpear.Value || context.Host.FlightOwner != player)
            {
                return AbilityStartResult.Blocked;
            }
            var gate = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
            if (gate.HasValue)
            {
                return gate.Value;
            }
            // Insufficient stamina shows a message and refuses before the ray is cast.
            if (!context.Stamina.CanPay(player, context.Config.ThunderSpearStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out var ray))
            {
                return AbilityStartResult.InvalidState;
            }
            float range = context.Config.ThunderSpearRange.Value;
            var hits = context.Impact.QueryLightningRay(ray.origin, ray.direction, range, out int hitCount);
            // Resolved before anything is charged, so the piercing step below only considers hits
            // up to stopDistance.
            ResolveEndpoint(context, hits, hitCount, ray, range, out float stopDistance, out var endpoint);
            context.Stamina.Pay(player, context.Config.ThunderSpearStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.ThunderSpearCooldown.Value);
            // Must be cleared before piercing, or characters from a previous cast would be skipped
            // and excluded from the blast.
            struck.Clear();
            // A failure during damage or presentation is only logged as a warning, and the method
            // still returns Started.
            try
            {
                DamageCrossedHostiles(context, player, hits, hitCount, ray.direction, stopDistance);
                DamageEndpoint(context, player, endpoint);
                Present(context, player, endpoint);
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
                player.AddNoise(85f);
            }
            catch (System.Exception exception) { context.Logger.LogWarning($"Mjolnir Thunder Spear resolution failed: {exception}"); }
            context.Logger.LogDebug($"Mjolnir Thunder Spear fired {stopDistance:0.0} m and pierced {struck.Count} hostile(s).");
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Fires only on the frame Lightning is pressed while the modifier is held. It returns true
        /// whenever it attempted a start, whatever Start returned.
        /// </summary>
        internal bool TickInput(MjolnirAbilityContext context, bool modifierHeld)
        {
            if (!modifierHeld || !context.Input.IsDown(context.Input.Lightning))
            {
                return false;
            }
            Start(context);
            return true;
        }

        /// <summary>
        /// Starts from the full-range point and keeps the nearest hit that is neither ignored nor
        /// inside a character. Comparing against the running stopDistance means hit order does not
        /// matter: blocking hits at 30 m and then 12 m give 12. Characters never stop the spear.
        /// </summary>
        private static void ResolveEndpoint(MjolnirAbilityContext context, RaycastHit[] hits, int count, Ray ray, float range, out float stopDistance, out Vector3 endpoint)
        {
            stopDistance = range;
            endpoint = ray.origin + ray.direction * range;
            for (int index = 0; index < count; index++)
            {
                var hit = hits[index];
                var collider = hit.collider;
                if (collider == null || context.Impact.ShouldIgnoreLightningCollider(collider, false) || collider.GetComponentInParent<Character>() != null || hit.distance >= stopDistance)
                {
                    continue;
                }
                stopDistance = hit.distance;
                endpoint = hit.point;
            }
        }

        private void DamageCrossedHostiles(MjolnirAbilityContext context, Player player, RaycastHit[] hits, int count, Vector3 direction, float stopDistance)
        {
            for (int index = 0; index < count; index++)
            {
                var hit = hits[index];
                // The 0.01 slack keeps a character touching the endpoint surface in the pierced
                // set.
                if (hit.distance > stopDistance + 0.01f || hit.collider == null) continue; var target = hit.collider.GetComponentInParent<Character>();
                // struck.Add returns false for a character already hit, so each target takes
                // damage once per cast.
                if (target == null || !target || !MjolnirAbilityCommon.IsHostile(player, target) || !struck.Add(target.GetInstanceID()))
                {
                    continue;
                }
                context.Impact.DamageCharacterFromDirection(player, target, hit.point, direction, context.Config.ThunderSpearDamage.Value, 0f, context.Config.ThunderSpearKnockback.Value, true, context.Config.ThunderSpearStagger.Value, true);
            }
        }

        /// <summary>
        /// The candidate filter keeps pierced characters from also taking blast damage at the
        /// endpoint.
        /// </summary>
        private void DamageEndpoint(MjolnirAbilityContext context, Player player, Vector3 endpoint) =>
            context.Impact.DamageDestructiblesAt(player, endpoint, context.Config.ThunderSpearBlastRadius.Value, context.Config.ThunderSpearBlastDamage.Value, true, context.Config.ThunderSpearBlastStagger.Value, context.Config.ThunderSpearBlastKnockback.Value, true, false, candidate => !struck.Contains(candidate.GetInstanceID()));

        private static void Present(MjolnirAbilityContext context, Player player, Vector3 endpoint)
        {
            // The bolt starts 0.35 units to the right of the eye point and ends at the resolved
            // endpoint.
            MjolnirEffects.CreateLightningBolt(player.GetEyePoint() + player.transform.right * 0.35f, endpoint, context.Config, 1.25f); MjolnirEffects.CreateAreaLightningImpact(endpoint, context.Config, 0.65f);
            MjolnirEffects.PlayVanillaSound("sfx_weapons_lightning_impact", endpoint); MjolnirEffects.PlayVanillaSound("sfx_thunder", endpoint, 0.8f, 1.08f);
        }

        /// <summary>
        /// These hooks are empty because the ability never stays active after Start.
        /// </summary>
        public void Tick(MjolnirAbilityContext context, float deltaTime) { }
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) { }
        /// <summary>
        /// Only the struck set holds state between calls, so clearing it is the whole cleanup.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context) => struck.Clear();
    }
}
