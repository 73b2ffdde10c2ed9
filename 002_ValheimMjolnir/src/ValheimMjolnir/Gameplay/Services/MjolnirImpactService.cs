/*
 * Applies the weapon's hits. DamageDestructiblesAt gathers colliders in a sphere, splits them into
 * characters and destructible objects, filters them by hostility, build access and a lightning
 * line-of-effect raycast, then builds a HitData for each. The DamageCharacter variants scale
 * damage and all lead into DamageCharacterCore. The two Deploy methods scatter strike points
 * around a center, drop each onto the ground with a downward ray, and run the sphere pass there.
 * Overlap and ray results live in shared buffers, so a returned buffer is only valid until the
 * next query. The static Storm flags are read but never set here, and they change how damage is
 * scaled and shaped while raised.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using HarmonyLib;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Worthiness;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Gameplay.Services
{
    internal sealed class MjolnirImpactService
    {
        internal MjolnirEmpowermentService Empowerment { get; set; }
        /// <summary>
        /// With no empowerment service attached the multiplier is 1, so damage passes through
        /// unchanged.
        /// </summary>
        private float DamageMultiplier => Empowerment?.Damage ?? 1f;
        private float LightningPotency(Player player) => worthiness.LightningPotencyFor(player).DamageMultiplier;

        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly MjolnirWorthinessService worthiness;
        /// <summary>
        /// These resolvers are called on every line-of-effect check, so the actor and owner may
        /// change or be destroyed between calls.
        /// </summary>
        private readonly Func<MjolnirWorldActor> resolveActor;
        private readonly Func<Player> resolveOwner;
        private readonly Action onLightningApplied;
        // Query buffers are reused within a single synchronous call. Overflow falls
        // back to the allocating query so no collision is missed.
        private readonly Collider[] overlapHits = new Collider[128];
        private readonly RaycastHit[] lightningRayHits = new RaycastHit[64];
        private readonly HashSet<int> damagedScratch = new HashSet<int>();
        /// <summary>
        /// Each saturation or reentrancy warning is logged once per service instance and then stays
        /// silent.
        /// </summary>
        private bool areaQuerySaturationWarned;
        private bool lightningRaySaturationWarned;
        /// <summary>
        /// True only while the outermost DamageDestructiblesAt pass runs; it detects a nested call
        /// that would otherwise clear damagedScratch in the middle of the outer loop.
        /// </summary>
        private bool damageInProgress;
        private bool reentrancyWarned;
        /// <summary>
        /// Looked up once by reflection; if the method is not found this stays null and stagger is
        /// skipped without error.
        /// </summary>
        private static readonly MethodInfo AddStaggerDamageMethod = AccessTools.Method(typeof(Character), "AddStaggerDamage", new[] { typeof(float), typeof(Vector3), typeof(HitData) });
        /// <summary>
        /// While set, character hits use the slam blunt share and storm knockback, and blunt
        /// becomes slash when StormWeaponMode reports slash held.
        /// </summary>
        internal static bool StormSlamImpact;
        /// <summary>
        /// While set, base damage skips the empowerment and potency multipliers, area falloff
        /// becomes all-or-nothing at the radius, and DamageCharacterCore skips base scaling,
        /// one-shot and the worthiness bonus.
        /// </summary>
        internal static bool StormTargetedStrike;

        internal MjolnirImpactService(MjolnirConfig config, ManualLogSource logger, MjolnirWorthinessService worthiness, Func<MjolnirWorldActor> resolveActor, Func<Player> resolveOwner, Action onLightningApplied = null)
        {
            this.config = config;
            this.logger = logger;
            this.worthiness = worthiness;
            this.resolveActor = resolveActor;
            this.resolveOwner = resolveOwner;
            this.onLightningApplied = onLightningApplied;
        }

        /// <summary>
        /// Returns the number of distinct instance ids recorded. These are characters that passed
        /// the hostility and filter checks, even if their line of effect was blocked, plus
        /// destructibles that were actually hit.
        /// </summary>
        internal int DamageDestructiblesAt(Player player, Vector3 center, float radius, float baseDamage,
            bool lightningOnly, float staggerDamage = 0f, float knockback = -1f, bool damageCharacters = true,
            bool allowFriendlyCharacters = false, Func<Character, bool> canDamageCharacter = null)
        {
            if (lightningOnly) onLightningApplied?.Invoke();
            // Example: empowerment 1.5 and lightning potency 2 turn a base of 100 into 300; under
            // a targeted strike the base stays 100, but stagger is still multiplied by 3.
            if (!StormTargetedStrike) baseDamage *= DamageMultiplier;
            staggerDamage *= DamageMultiplier;
            if (lightningOnly)
            {
                float lightningPotency = LightningPotency(player);
                if (!StormTargetedStrike) baseDamage *= lightningPotency;
                staggerDamage *= lightningPotency;
            }
            Collider[] hits = overlapHits;
            int hitCount = Physics.OverlapSphereNonAlloc(center, radius, hits, -5, QueryTriggerInteraction.Ignore);
            // A full buffer may mean colliders were cut off, so the query is repeated in its
            // allocating form to get all of them.
            if (hitCount == hits.Length)
            {
                hits = Physics.OverlapSphere(center, radius, -5, QueryTriggerInteraction.Ignore);
                hitCount = hits.Length;
                if (!areaQuerySaturationWarned)
                {
                    areaQuerySaturationWarned = true;
                    logger.LogWarning($"Mjolnir area query exceeded {overlapHits.Length} colliders; using the complete allocating fallback.");
                }
            }
            // A nested call gets its own dedup set so it cannot clear the outer pass's.
            bool borrowedScratch = damageInProgress;
            if (borrowedScratch && !reentrancyWarned)
            {
                reentrancyWarned = true;
                logger.LogWarning("Mjolnir radial damage re-entered itself; the inner pass is using its own dedup set. Report this: it means a damage handler is casting a Mjolnir power.");
            }
            HashSet<int> damaged = borrowedScratch ? new HashSet<int>() : damagedScratch;
            if (!borrowedScratch) { damaged.Clear(); damageInProgress = true; }
            try
            {
            for (int i = 0; i < hitCount; i++)
            {
                // A character is found from any child collider, and this branch always continues,
                // so a character's colliders never reach the destructible path.
                Character target = hits[i].GetComponentInParent<Character>();
                if (target != null)
                {
                    // The id is added before the line-of-effect test, so a character whose first
                    // collider is blocked is not tried again through its other colliders in this
                    // pass.
                    if (damageCharacters && target != player && (allowFriendlyCharacters || MjolnirAbilityCommon.IsHostile(player, target)) && (canDamageCharacter == null || canDamageCharacter(target)) && damaged.Add(target.GetInstanceID()))
                    {
                        float distance = Vector3.Distance(center, target.GetCenterPoint());
                        // In targeted mode damage is full inside the radius and zero outside it;
                        // otherwise it falls off with the distance to the character's center.
                        float damage = baseDamage * (StormTargetedStrike ? distance <= radius ? 1f : 0f : AbilityMath.RadialFalloff(distance, radius, 0.5f));
                        Vector3 impact = target.GetCenterPoint();
                        // The ray starts a quarter meter above the center.
                        if (HasLightningLineOfEffect(center + Vector3.up * 0.25f, impact, target))
                        {
                            // Stagger always uses radial falloff, even in targeted mode where the
                            // damage itself is all-or-nothing.
                            float impactFalloff = AbilityMath.RadialFalloff(distance, radius, 0.5f);
                            // Lightning-only hits are all lightning; otherwise 65 percent is
                            // blunt, or 72 percent during a slam, and the rest is lightning. A
                            // negative knockback argument defaults to 20 for lightning and 115
                            // otherwise.
                            DamageCharacterCore(player, target, impact,
                                damage, lightningOnly ? 0f : StormSlamImpact ? 0.72f : 0.65f,
                                knockback >= 0f ? knockback : lightningOnly ? 20f : 115f, true, staggerDamage * impactFalloff);
                            // The visible bolt is drawn from 12 m above the impact point down to
                            // it.
                            if (lightningOnly) MjolnirEffects.CreateLightningBolt(impact + Vector3.up * 12f, impact, config, 0.7f);
                        }
                    }
                    continue;
                }

                IDestructible destructible = hits[i].GetComponentInParent(typeof(IDestructible)) as IDestructible;
                Component component = destructible as Component;
                // Unlike characters, a destructible's id is recorded only after every check
                // passes, so another collider of the same object can still qualify.
                if (destructible == null || component == null || damaged.Contains(component.GetInstanceID())) continue;
                // Player-built pieces are skipped unless structure damage is enabled in config and
                // the position passes the PrivateArea access check.
                if (component.GetComponentInParent<Piece>() != null && (!config.DamagePlayerStructures.Value || !PrivateArea.CheckAccess(component.transform.position, 0f, false, true))) continue;
                if (!MjolnirProtectionApi.Allows(player, component, component.transform.position)) continue;
                if (!HasLightningLineOfEffect(center + Vector3.up * 0.25f, component.transform.position, component)) continue;
                damaged.Add(component.GetInstanceID());
                float structureDistance = Vector3.Distance(center, component.transform.position);
                float structureDamage = baseDamage * (StormTargetedStrike ? structureDistance <= radius ? 1f : 0f : AbilityMath.RadialFalloff(structureDistance, radius, 0.45f));
                Vector3 direction = (component.transform.position - center).normalized;
                // Example: a hammer hit with structureDamage 50 gives 35 blunt and 15 lightning; a
                // lightning-only strike puts all 50 into lightning.
                float blunt = lightningOnly ? 0f : structureDamage * 0.7f;
                // Structure hits use tool tier 4, cannot be dodged or blocked, and default to a
                // push of 100 instead of the 115 used on characters.
                HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = blunt, m_lightning = structureDamage - blunt }, m_point = component.transform.position, m_dir = direction, m_pushForce = knockback >= 0f ? knockback : lightningOnly ? 20f : 100f, m_toolTier = 4, m_dodgeable = false, m_blockable = false, m_ranged = true, m_skill = Skills.SkillType.Clubs };
                hit.SetAttacker(player);
                MjolnirDamageScaling.ApplyBaseScale(hit, config);
                worthiness.ApplyMjolnirStructureDamageBonus(player, hit);
                destructible.Damage(hit);
            }
            return damaged.Count;
            }
            finally { if (!borrowedScratch) damageInProgress = false; }
        }

        internal void DamageCharacter(Player player, Character target, Vector3 point,
            float totalDamage, float bluntFraction, float pushForce, bool ranged, float staggerDamage = 0f,
            bool lightning = false)
        {
            // Lightning hits also take the worthiness potency factor, and stagger is scaled by the
            // same amount as damage.
            float scale = DamageMultiplier * (lightning ? LightningPotency(player) : 1f);
            DamageCharacterCore(player, target, point, totalDamage * scale, bluntFraction, pushForce, ranged, staggerDamage * scale);
        }

        internal void DamageCharacterFromDirection(Player player, Character target, Vector3 point,
            Vector3 impactDirection, float totalDamage, float bluntFraction, float pushForce, bool ranged,
            float staggerDamage = 0f, bool lightning = false)
        {
            float scale = DamageMultiplier * (lightning ? LightningPotency(player) : 1f);
            DamageCharacterCore(player, target, point, totalDamage * scale, bluntFraction, pushForce, ranged, staggerDamage * scale, impactDirection);
        }

        internal void DamageCharacterCinematically(Player player, Character target, Vector3 point,
            Vector3 impactDirection, float maximumDamage, float bluntFraction, float pushForce, bool ranged,
            float staggerDamage = 0f)
        {
            // Both the null test and Unity's implicit bool test are made, so destroyed objects
            // also return early.
            if (player == null || !player || target == null || !target || target.IsDead()) return;
            // Damage is capped at one hundredth of current health and Mjolnir scaling is skipped;
            // a target at 500 health receives at most 5 before its own modifiers.
            float lethalCap = Mathf.Max(0f, target.GetHealth()) * 0.01f;
            DamageCharacterCore(player, target, point, Mathf.Min(Mathf.Max(0f, maximumDamage), lethalCap), bluntFraction, pushForce, ranged, staggerDamage, impactDirection, false);
        }

        internal void DamageCharacterLethally(Player player, Character target, Vector3 point, Vector3 impactDirection)
        {
            if (player == null || !player || target == null || !target || target.IsDead()) return;
            // Damage is the larger of 100000 and a hundred times max health; if reading max health
            // throws, 100000 stands. It still goes through the empowerment multiplier, base
            // scaling and bonuses, all blunt, with no push.
            float lethalCap = 100000f;
            try { lethalCap = Mathf.Max(lethalCap, target.GetMaxHealth() * 100f); } catch (Exception) { }
            DamageCharacterFromDirection(player, target, point, impactDirection, lethalCap, 1f, 0f, true);
        }

        private void DamageCharacterCore(Player player, Character target, Vector3 point,
            float totalDamage, float bluntFraction, float pushForce, bool ranged, float staggerDamage = 0f,
            Vector3? impactDirection = null, bool applyMjolnirScaling = true)
        {
            // The fraction is clamped to 0..1 and the remainder is lightning: a total of 100 at
            // 0.65 gives 65 blunt and 35 lightning.
            float blunt = totalDamage * Mathf.Clamp01(bluntFraction);
            Vector3 direction = impactDirection ?? target.GetCenterPoint() - player.GetCenterPoint();
            // If the attacker's and target's centers coincide, the player's facing is used, so the
            // normalized direction is never zero.
            if (direction.sqrMagnitude <= 0.0001f) direction = player.transform.forward;
            // Push is multiplied by the storm knockback factor of the player's token only during a
            // slam or targeted strike; hits are blockable but never dodgeable.
            HitData hit = new HitData
                {
                    m_damage = new HitData.DamageTypes
                    {
                        m_blunt = StormSlamImpact && StormWeaponMode.SlashHeld(player) ? 0f : blunt,
                        m_slash = StormSlamImpact && StormWeaponMode.SlashHeld(player) ? blunt : 0f,
                        m_lightning = totalDamage - blunt
                    },
                    m_point = point,
                    m_dir = direction.normalized,
                    m_pushForce = pushForce * (StormSlamImpact || StormTargetedStrike ? StormSpecialFeedback.Knockback(MjolnirAbilityCommon.FindToken(player)) : 1f),
                    m_dodgeable = false,
                    m_blockable = true,
                    m_ranged = ranged,
                    m_skill = Skills.SkillType.Clubs
                };
            if (applyMjolnirScaling && !StormTargetedStrike)
            {
                MjolnirDamageScaling.ApplyBaseScale(hit, config);
                // One-shot mode overwrites blunt and lightning after base scaling, leaves any
                // slash value as it is, and raises the tool tier.
                if (config.OneShotKill.Value)
                {
                    hit.m_damage.m_blunt = 99999f;
                    hit.m_damage.m_lightning = 99999f;
                    hit.m_toolTier = 10;
                }
            }
            // The attacker is set before the worthiness bonus, which receives the finished hit.
            hit.SetAttacker(player);
            if (applyMjolnirScaling && !StormTargetedStrike) worthiness.ApplyDamageBonus(player, hit, true);
            target.Damage(hit);
            // Stagger is applied after the hit, through the reflected method, along the hit's
            // direction.
            if (staggerDamage > 0f) AddStaggerDamageMethod?.Invoke(target, new object[] { staggerDamage, hit.m_dir, hit });
        }

        /// <summary>
        /// Casts through every collider between start and end. The path is clear when no blocking
        /// collider lies nearer than the target's own nearest collider, or nearer than the end
        /// point if the ray never touches the target. Example: target hit at 5 m and a wall at 3 m
        /// gives 3 &lt; 5, so false; colliders of source are never treated as blockers.
        /// </summary>
        internal bool HasLightningLineOfEffect(Vector3 start, Vector3 end, Component target, bool ignoreCharacters = false, Component source = null)
        {
            Vector3 delta = end - start;
            float distance = delta.magnitude;
            // Points less than a centimeter apart count as in sight, which avoids casting a
            // zero-length ray.
            if (distance <= 0.01f) return true;
            int count;
            RaycastHit[] hits = QueryLightningRay(start, delta / distance, distance, out count);
            float blockedDistance = float.MaxValue;
            float requiredDistance = distance + 0.01f;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                Collider collider = hit.collider;
                if (collider == null || ShouldIgnoreLightningCollider(collider, ignoreCharacters)) continue;

                if (BelongsTo(collider, target))
                    requiredDistance = Mathf.Min(requiredDistance, hit.distance);
                else if (!BelongsTo(collider, source))
                    blockedDistance = Mathf.Min(blockedDistance, hit.distance);
            }
            return blockedDistance >= requiredDistance;
        }

        private static bool BelongsTo(Collider collider, Component component)
        {
            // Matches the same transform, a child of the component, or a parent of it, so a
            // collider on an enclosing object also counts; a null component never matches.
            return component != null && (collider.transform == component.transform || collider.transform.IsChildOf(component.transform) || component.transform.IsChildOf(collider.transform));
        }

        // An exhausted query falls back to the complete allocating ray.
        internal RaycastHit[] QueryLightningRay(Vector3 origin, Vector3 direction, float distance, out int count)
        {
            // In the normal case this returns lightningRayHits itself, so callers must read the
            // first count entries before the next query overwrites them.
            RaycastHit[] hits = lightningRayHits;
            count = Physics.RaycastNonAlloc(origin, direction, hits, distance, -5, QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                hits = Physics.RaycastAll(origin, direction, distance, -5, QueryTriggerInteraction.Ignore);
                count = hits.Length;
                if (!lightningRaySaturationWarned)
                {
                    lightningRaySaturationWarned = true;
                    logger.LogWarning($"Mjolnir lightning ray exceeded {lightningRayHits.Length} hits; using the complete allocating fallback.");
                }
            }
            return hits;
        }


        internal void DeployRadialLightning(Player player, Vector3 center, int branchCount, float spreadRadius,
            float strikeRadius, float totalDamage, float staggerDamage, float visualScale)
        {
            // BranchDamage splits the total across branches, and each branch runs a full
            // lightning-only sphere pass.
            float each = OverheadSlamMath.BranchDamage(totalDamage, branchCount);
            for (int branch = 0; branch < branchCount; branch++)
            {
                OverheadSlamMath.BranchOffset(branch, branchCount, spreadRadius, out float dx, out float dz);
                Vector3 point = new Vector3(center.x + dx, center.y, center.z + dz);
                // Branch 0 keeps the center's height without probing; any other branch with no
                // ground below it is skipped.
                if (branch > 0 && !TryProbeGround(point, out point.y)) continue;
                // Damage and visuals are guarded separately, so a failing branch neither stops
                // later branches nor suppresses its own strike effect.
                try { DamageDestructiblesAt(player, point, strikeRadius, each, true, staggerDamage, -1f); }
                catch (Exception error) { logger.LogError($"Mjolnir radial lightning branch {branch} failed: {error}"); }
                try { MjolnirEffects.CreatePlannedLightningStrike(point, strikeRadius, config, visualScale); }
                catch (Exception error) { logger.LogWarning($"Mjolnir radial lightning presentation failed: {error}"); }
            }
        }

        internal void DeployStormStrikes(Player player, Vector3 center, int strikeCount, float spreadRadius,
            float strikeRadius, float totalDamage, float visualScale)
        {
            // Nothing happens for a non-positive count, damage or spread radius.
            if (strikeCount <= 0 || totalDamage <= 0f || spreadRadius <= 0f) return;
            float each = OverheadSlamMath.BranchDamage(totalDamage, strikeCount);
            for (int strike = 0; strike < strikeCount; strike++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Taking the square root of a uniform value spreads points evenly over the disc's
                // area instead of bunching them at the center.
                float distance = spreadRadius * Mathf.Sqrt(UnityEngine.Random.value);
                Vector3 point = new Vector3(center.x + Mathf.Cos(angle) * distance, center.y, center.z + Mathf.Sin(angle) * distance);
                if (!TryProbeGround(point, out point.y)) continue;
                // Stagger for each storm strike is a fifth of that strike's damage share.
                try { DamageDestructiblesAt(player, point, strikeRadius, each, true, each * 0.2f, -1f); }
                catch (Exception error) { logger.LogError($"Mjolnir storm strike {strike} failed: {error}"); }
                try { MjolnirEffects.CreatePlannedLightningStrike(point, strikeRadius, config, visualScale); }
                catch (Exception error) { logger.LogWarning($"Mjolnir storm strike presentation failed: {error}"); }
            }
        }

        // Returning false simply omits that placement instead of inventing a height.
        private bool TryProbeGround(Vector3 sample, out float height)
        {
            // The ray starts 4 m above the sample and reaches 12 m, so ground is found from 4 m
            // above to 8 m below it.
            Vector3 from = new Vector3(sample.x, sample.y + 4f, sample.z);
            int count;
            RaycastHit[] hits = QueryLightningRay(from, Vector3.down, 12f, out count);
            float best = float.MaxValue;
            height = 0f;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                // The nearest hit wins; steep surfaces with normal y under 0.25, triggers and
                // characters are skipped.
                if (hit.collider == null || hit.distance >= best || hit.normal.y < 0.25f || hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null) continue;
                best = hit.distance;
                height = hit.point.y;
            }
            // When this returns false, height is left at 0.
            return best < float.MaxValue;
        }

        internal bool ShouldIgnoreLightningCollider(Collider collider, bool ignoreCharacters)
        {
            // Triggers and the colliders of the actor and the owner are always ignored, so they
            // never block a line of effect; characters are ignored only when asked.
            MjolnirWorldActor actor = resolveActor();
            Player owner = resolveOwner();
            return collider.isTrigger || (actor != null && actor && collider.transform.IsChildOf(actor.transform)) ||
                   (owner != null && owner && collider.transform.IsChildOf(owner.transform)) ||
                   (ignoreCharacters && collider.GetComponentInParent<Character>() != null);
        }
    }
}
