/*
 * Turns a strike at a point into damage. DamageDestructiblesAt gathers colliders in a sphere,
 * sends characters through DamageCharacterCore and builds its own HitData for other IDestructible
 * components, passing each through a ray-based line-of-effect test first. The DamageCharacter
 * variants scale by the Rising multiplier and, for lightning, the wielder's potency before
 * reaching the same core; the cinematic variant skips all scaling and bonuses.
 * DeployRadialLightning and DeployStormStrikes choose ground points and call DamageDestructiblesAt
 * once per strike. The overlap buffer, ray buffer and dedup set are instance state reused by every
 * call, and a flag marks a radial pass in progress so a nested pass gets its own set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay.Services
{
    // The Mjolnir's combat mathematics: every call that turns "strike happened at point P" into
    // Mjolnir-scaled damage against characters and destructibles, and the lightning
    // line-of-effect probe that decides whether a strike reaches its target through terrain and
    // structures.
    //
    // The resolve* delegates supply the summoned actor and the owner; onLightningApplied is
    // invoked at the top of every lightning-only DamageDestructiblesAt pass.
    internal sealed class MjolnirImpactService
    {
        // Every layer except Ignore Raycast.
        private const int QueryLayerMask = -5;

        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly MjolnirWorthinessService worthiness;
        /// <summary>
        /// Called on every ShouldIgnoreLightningCollider check, so the actor is re-read each time
        /// rather than cached; it may return null.
        /// </summary>
        private readonly Func<MjolnirWorldActor> resolveActor;
        /// <summary>
        /// Also re-read per collider check; a null owner simply disables the owner-body exclusion.
        /// </summary>
        private readonly Func<Player> resolveOwner;
        private readonly Action onLightningApplied;

        // Character.AddStaggerDamage, looked up by reflection; null when the running game lacks it.
        private static readonly MethodInfo AddStaggerDamageMethod =
            AccessTools.Method(typeof(Character), "AddStaggerDamage", new[] { typeof(float), typeof(Vector3), typeof(HitData) });

        // Mjolnir Rising's damage multiplier. 1.0 while Rising is absent.
        internal MjolnirEmpowermentService Empowerment { get; set; }
        /// <summary>
        /// Read fresh on every damage call, so assigning Empowerment takes effect on the next
        /// strike without rebuilding this service.
        /// </summary>
        private float DamageMultiplier => Empowerment?.Damage ?? 1f;

        /// <summary>
        /// Queried per call; DamageDestructiblesAt applies it only when lightningOnly is set, the
        /// character variants only when lightning is true.
        /// </summary>
        private float LightningPotency(Player player) => worthiness.LightningPotencyFor(player).DamageMultiplier;

        // The hit probes query into one buffer each and fall back to the exact allocating query
        // only when the buffer is exhausted. Scratch buffers are single-threaded: these are
        // main-thread probes.
        private readonly Collider[] overlapHits = new Collider[128];
        /// <summary>
        /// RaycastNonAlloc does not sort its results, so every reader of this buffer scans all
        /// entries for the nearest distance instead of trusting order.
        /// </summary>
        private readonly RaycastHit[] lightningRayHits = new RaycastHit[64];
        /// <summary>
        /// Reused by the outermost DamageDestructiblesAt pass; holds instance IDs of characters and
        /// destructibles together so each is damaged once per pass.
        /// </summary>
        private readonly HashSet<int> damagedScratch = new HashSet<int>();
        /// <summary>
        /// Each saturation warning is logged once per service instance; later saturations fall back
        /// silently.
        /// </summary>
        private bool areaQuerySaturationWarned;
        private bool lightningRaySaturationWarned;
        /// <summary>
        /// Set only by the outermost radial pass and cleared in its finally block; a nested pass
        /// sees it true and leaves it alone.
        /// </summary>
        private bool damageInProgress;
        private bool reentrancyWarned;

        /// <summary>
        /// onLightningApplied is optional; the resolve delegates are invoked without a null check,
        /// so they must be supplied.
        /// </summary>
        internal MjolnirImpactService(
            MjolnirConfig config,
            ManualLogSource logger,
            MjolnirWorthinessService worthiness,
            Func<MjolnirWorldActor> resolveActor,
            Func<Player> resolveOwner,
            Action onLightningApplied = null)
        {
            this.config = config;
            this.logger = logger;
            this.worthiness = worthiness;
            this.resolveActor = resolveActor;
            this.resolveOwner = resolveOwner;
            this.onLightningApplied = onLightningApplied;
        }

        /// <summary>
        /// Returns how many distinct characters and destructibles were recorded in the dedup set.
        /// knockback below zero selects a default push; canDamageCharacter is an extra
        /// per-character veto applied after the hostility check.
        /// </summary>
        internal int DamageDestructiblesAt(Player player, Vector3 center, float radius, float baseDamage, bool lightningOnly, float staggerDamage = 0f, float knockback = -1f, bool damageCharacters = true, bool allowFriendlyCharacters = false, Func<Character, bool> canDamageCharacter = null)
        {
            if (lightningOnly)
            {
                // Fires before any damage is computed, even when the sphere turns out to contain
                // nothing.
                onLightningApplied?.Invoke();
            }

            // Example: baseDamage 100, Rising Damage 1.5, lightning potency 2 gives 100 × 1.5 × 2
            // = 300 before falloff; staggerDamage scales by the same factors.
            baseDamage *= DamageMultiplier;
            staggerDamage *= DamageMultiplier;
            if (lightningOnly)
            {
                // Charged lightning carries the wielder's current power as a multiplier.
                float potency = LightningPotency(player);
                baseDamage *= potency;
                staggerDamage *= potency;
            }

            var hits = overlapHits;
            // Triggers are excluded here, so trigger volumes never count as characters or
            // destructibles.
            int count = Physics.OverlapSphereNonAlloc(center, radius, hits, QueryLayerMask, QueryTriggerInteraction.Ignore);
            // A NonAlloc query never returns more than the buffer length, so a full buffer is the
            // only sign that colliders may have been cut off.
            if (count == hits.Length)
            {
                // Buffer exhausted: answer with the allocating query rather than silently
                // under-hitting - same point, same radius.
                hits = Physics.OverlapSphere(center, radius, QueryLayerMask, QueryTriggerInteraction.Ignore);
                count = hits.Length;
                if (!areaQuerySaturationWarned)
                {
                    areaQuerySaturationWarned = true;
                    logger.LogWarning($"Mjolnir area query exceeded {overlapHits.Length} colliders; using the complete allocating fallback.");
                }
            }

            // True only when this call started inside another DamageDestructiblesAt on the same
            // instance, for example from a damage handler.
            bool reentrant = damageInProgress;
            if (reentrant && !reentrancyWarned)
            {
                reentrancyWarned = true;
                logger.LogWarning("Mjolnir radial damage re-entered itself; the inner pass is using its own dedup set. Report this: it means a damage handler is casting a Mjolnir power.");
            }
            HashSet<int> damaged;
            if (reentrant)
            {
                // A fresh set keeps the inner pass from clearing the outer pass's set while the
                // outer loop is still reading it.
                damaged = new HashSet<int>();
            }
            else
            {
                damaged = damagedScratch;
                damaged.Clear();
                // Marked only after the set is cleared, so the finally below is the one place that
                // ends the outer pass.
                damageInProgress = true;
            }
            try
            {
                for (int i = 0; i < count; i++)
                {
                    var collider = hits[i];
                    // Any collider under a Character is handled as that character and never
                    // reaches the destructible branch below, even when characters are excluded.
                    var character = collider.GetComponentInParent<Character>();
                    if (character != null)
                    {
                        // The wielder is never hit by their own area, and with damageCharacters
                        // false every character collider is skipped outright.
                        if (!damageCharacters || character == player) continue;
                        if (!allowFriendlyCharacters && !MjolnirAbilityCommon.IsHostile(player, character)) continue;
                        if (canDamageCharacter != null && !canDamageCharacter(character)) continue;
                        // Recording before the line-of-effect test means a character with several
                        // colliders is considered only once, on its first collider.
                        if (!damaged.Add(character.GetInstanceID())) continue;
                        float distance = Vector3.Distance(center, character.GetCenterPoint());
                        // Falloff uses distance to the character's centre point, not to the
                        // collider that was overlapped; its third argument is 0.5 here and 0.45
                        // for destructibles.
                        float damageToCharacter = baseDamage * ValheimMjolnir.Core.Gameplay.AbilityMath.RadialFalloff(distance, radius, 0.5f);
                        Vector3 targetPoint = character.GetCenterPoint();
                        // The ray starts 0.25 m above the strike centre, and passing the character
                        // makes its own colliders count as the target rather than as blockers.
                        if (!HasLightningLineOfEffect(center + Vector3.up * 0.25f, targetPoint, character))
                            continue;
                        float falloff = ValheimMjolnir.Core.Gameplay.AbilityMath.RadialFalloff(distance, radius, 0.5f);
                        // Bypasses the public DamageCharacter wrappers because the multipliers
                        // were already applied at the top of this method. Default push is 20 for
                        // lightning and 115 otherwise; lightning is entirely lightning damage,
                        // otherwise 65% blunt.
                        DamageCharacterCore(
                            player,
                            character,
                            targetPoint,
                            damageToCharacter,
                            lightningOnly ? 0f : 0.65f,
                            knockback >= 0f ? knockback : lightningOnly ? 20f : 115f,
                            true,
                            staggerDamage * falloff);
                        if (lightningOnly)
                        {
                            // The visual bolt starts 12 m above the target and is drawn only for
                            // characters that passed every check.
                            MjolnirEffects.CreateLightningBolt(targetPoint + Vector3.up * 12f, targetPoint, config, 0.7f);
                        }
                        continue;
                    }

                    // The non-generic lookup is used with the interface type, so any component
                    // implementing IDestructible on the collider or a parent is found.
                    if (!(collider.GetComponentInParent(typeof(IDestructible)) is IDestructible destructible))
                    {
                        continue;
                    }

                    var component = destructible as Component;
                    // component is null when the IDestructible is not a Component; the Contains
                    // check stops an object with several colliders from being damaged twice.
                    if (component == null || damaged.Contains(component.GetInstanceID()))
                    {
                        continue;
                    }

                    // Anything under a Piece is skipped unless DamagePlayerStructures is on and
                    // the ward access check at the piece's position passes.
                    if (component.GetComponentInParent<Piece>() != null &&
                        (!config.DamagePlayerStructures.Value || !PrivateArea.CheckAccess(component.transform.position, 0f, false, true)))
                    {
                        continue;
                    }

                    if (!MjolnirProtectionApi.Allows(player, component, component.transform.position))
                    {
                        continue;
                    }

                    // Uses the same raised origin as the character path, with the destructible
                    // itself as the target.
                    if (!HasLightningLineOfEffect(center + Vector3.up * 0.25f, component.transform.position, component))
                    {
                        continue;
                    }

                    // Recorded only after every gate passes, unlike characters, so a blocked
                    // destructible can be tested again from another of its colliders.
                    damaged.Add(component.GetInstanceID());
                    float damageDistance = Vector3.Distance(center, component.transform.position);
                    float damage = baseDamage * ValheimMjolnir.Core.Gameplay.AbilityMath.RadialFalloff(damageDistance, radius, 0.45f);
                    var direction = (component.transform.position - center).normalized;
                    // Example: damage 100 without lightningOnly gives 70 blunt and 30 lightning;
                    // with lightningOnly all 100 is lightning.
                    float blunt = lightningOnly ? 0f : damage * 0.7f;
                    // Unlike character hits, destructible hits are unblockable and carry tool tier
                    // 4; default push is 100 for non-lightning strikes.
                    var hit = new HitData
                    {
                        m_damage = new HitData.DamageTypes
                        {
                            m_blunt = blunt,
                            m_lightning = damage - blunt
                        },
                        m_point = component.transform.position,
                        m_dir = direction,
                        m_pushForce = knockback >= 0f ? knockback : lightningOnly ? 20f : 100f,
                        m_toolTier = 4,
                        m_dodgeable = false,
                        m_blockable = false,
                        m_ranged = true,
                        m_skill = Skills.SkillType.Clubs
                    };
                    hit.SetAttacker(player);
                    // Base scaling runs first and the structure bonus second, so the bonus sees
                    // the already scaled damage.
                    MjolnirDamageScaling.ApplyBaseScale(hit, config);
                    worthiness.ApplyMjolnirStructureDamageBonus(player, hit);

                    destructible.Damage(hit);
                }

                // Counts both characters and destructibles in this pass's set, including
                // characters recorded before their line-of-effect test.
                return damaged.Count;
            }
            finally
            {
                if (!reentrant)
                {
                    // Only the outermost pass clears the flag, so a nested pass finishing does not
                    // end the outer pass's claim on the shared set.
                    damageInProgress = false;
                }
            }
        }

        internal void DamageCharacter(Player player, Character target, Vector3 point, float totalDamage, float bluntFraction, float pushForce, bool ranged, float staggerDamage = 0f, bool lightning = false)
        {
            // Example: Rising Damage 1.25 and potency 2 for a lightning hit gives 2.5, applied to
            // damage and stagger alike.
            float multiplier = DamageMultiplier * (lightning ? LightningPotency(player) : 1f);
            DamageCharacterCore(player, target, point, totalDamage * multiplier, bluntFraction, pushForce, ranged, staggerDamage * multiplier);
        }

        internal void DamageCharacterFromDirection(Player player, Character target, Vector3 point, Vector3 impactDirection, float totalDamage, float bluntFraction, float pushForce, bool ranged, float staggerDamage = 0f, bool lightning = false)
        {
            float multiplier = DamageMultiplier * (lightning ? LightningPotency(player) : 1f);
            // Same scaling as DamageCharacter, but the given impact direction replaces the
            // attacker-to-target direction inside the core.
            DamageCharacterCore(player, target, point, totalDamage * multiplier, bluntFraction, pushForce, ranged, staggerDamage * multiplier, impactDirection);
        }

        // Deliberately applies neither the damage multiplier nor the Mjolnir scaling: a
        // presentation hit is capped at one percent of the target's current health.
        internal void DamageCharacterCinematically(Player player, Character target, Vector3 point, Vector3 impactDirection, float maximumDamage, float bluntFraction, float pushForce, bool ranged, float staggerDamage = 0f)
        {
            // Both null and destroyed Unity objects are rejected, and an already dead target takes
            // nothing.
            if (player == null || !player || target == null || !target || target.IsDead())
            {
                return;
            }

            // Example: target health 800 and maximumDamage 50 give min(50, 8) = 8; a negative
            // maximum becomes zero. Stagger is not capped.
            float damage = Mathf.Min(Mathf.Max(0f, maximumDamage), Mathf.Max(0f, target.GetHealth()) * 0.01f);
            // applyMjolnirScaling false also skips the OneShotKill override and the worthiness
            // bonus.
            DamageCharacterCore(player, target, point, damage, bluntFraction, pushForce, ranged, staggerDamage, impactDirection, false);
        }

        internal void DamageCharacterLethally(Player player, Character target, Vector3 point, Vector3 impactDirection)
        {
            if (player == null || !player || target == null || !target || target.IsDead()) return;
            float lethalDamage = 100000f;
            try
            {
                // Example: max health 2500 gives max(100000, 250000) = 250000, so the payload
                // grows with very large health pools.
                lethalDamage = Mathf.Max(lethalDamage, target.GetMaxHealth() * 100f);
            }
            catch (Exception)
            {
                // Fall back to the fixed lethal payload.
            }

            // Routed through DamageCharacterFromDirection, so the Rising multiplier still applies;
            // blunt fraction 1 makes it all blunt with no push.
            DamageCharacterFromDirection(player, target, point, impactDirection, lethalDamage, 1f, 0f, true);
        }

        private void DamageCharacterCore(Player player, Character target, Vector3 point, float totalDamage, float bluntFraction, float pushForce, bool ranged, float staggerDamage = 0f, Vector3? impactDirection = null, bool applyMjolnirScaling = true)
        {
            // Example: 100 total with fraction 0.65 gives 65 blunt and 35 lightning; the fraction
            // is clamped to 0..1 first.
            float blunt = totalDamage * Mathf.Clamp01(bluntFraction);
            // Without an impact direction the player's centre is read, so player must be non-null
            // on those calls.
            Vector3 direction = impactDirection ?? (target.GetCenterPoint() - player.GetCenterPoint());
            // A direction of length 0.01 or less, such as attacker and target sharing a centre,
            // falls back to the player's facing.
            if (direction.sqrMagnitude <= 0.0001f) direction = player.transform.forward;

            var hit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_blunt = blunt,
                    m_lightning = totalDamage - blunt
                },
                m_point = point,
                m_dir = direction.normalized,
                m_pushForce = pushForce,
                m_dodgeable = false,
                m_blockable = true,
                m_ranged = ranged,
                m_skill = Skills.SkillType.Clubs
            };
            if (applyMjolnirScaling)
            {
                MjolnirDamageScaling.ApplyBaseScale(hit, config);
                // Applied after base scaling so it overwrites whatever scaling produced, and the
                // tier 10 is set only in this case.
                if (config.OneShotKill.Value)
                {
                    hit.m_damage.m_blunt = 99999f;
                    hit.m_damage.m_lightning = 99999f;
                    hit.m_toolTier = 10;
                }
            }
            hit.SetAttacker(player);
            if (applyMjolnirScaling)
            {
                // Runs after SetAttacker and after any OneShotKill override, so the bonus applies
                // on top of those values.
                worthiness.ApplyDamageBonus(player, hit, true);
            }

            target.Damage(hit);
            // Stagger is skipped when the reflected method was not found; it uses the already
            // normalised hit direction.
            if (staggerDamage > 0f) AddStaggerDamageMethod?.Invoke(target, new object[] { staggerDamage, hit.m_dir, hit });
        }

        // True when nothing but the target (or the source) lies between start and end; ignored
        // colliders are skipped.
        internal bool HasLightningLineOfEffect(Vector3 start, Vector3 end, Component target, bool ignoreCharacters = false, Component source = null)
        {
            const float targetTolerance = 0.01f;
            var direction = end - start;
            float distance = direction.magnitude;
            // Start and end within 1 cm count as clear without casting.
            if (distance <= 0.01f) return true;

            var narrowedHits = QueryLightningRay(start, direction / distance, distance, out int count);
            float blocker = float.MaxValue;
            // Starting just past the ray's end means that, with no target collider hit, any
            // blocker on the ray fails the test.
            float selected = distance + targetTolerance;
            for (int i = 0; i < count; i++)
            {
                var hit = narrowedHits[i];
                var collider = hit.collider;
                if (collider == null || ShouldIgnoreLightningCollider(collider, ignoreCharacters)) continue;
                if (BelongsTo(collider, target))
                {
                    // The nearest target hit wins, since hits are unordered.
                    selected = Mathf.Min(selected, hit.distance);
                }
                else if (!BelongsTo(collider, source))
                {
                    blocker = Mathf.Min(blocker, hit.distance);
                }
            }
            // Example: blocker at 6 m and target at 8 m fails; target at 5 m passes. A tie passes.
            return blocker >= selected;
        }

        /// <summary>
        /// Matches the component's own transform, any child of it, or any parent of it, so a
        /// collider on a root object still counts for a nested component.
        /// </summary>
        private static bool BelongsTo(Collider collider, Component component) =>
            component != null && (collider.transform == component.transform ||
                collider.transform.IsChildOf(component.transform) || component.transform.IsChildOf(collider.transform));

        // The lightning-ray counterpart to DamageDestructiblesAt's overlap query: buffered first,
        // exact allocating fallback when the buffer is exhausted.
        internal RaycastHit[] QueryLightningRay(Vector3 origin, Vector3 direction, float distance, out int count)
        {
            var hits = lightningRayHits;
            count = Physics.RaycastNonAlloc(origin, direction, hits, distance, QueryLayerMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                hits = Physics.RaycastAll(origin, direction, distance, QueryLayerMask, QueryTriggerInteraction.Ignore);
                count = hits.Length;
                if (!lightningRaySaturationWarned)
                {
                    lightningRaySaturationWarned = true;
                    logger.LogWarning($"Mjolnir lightning ray exceeded {lightningRayHits.Length} hits; using the complete allocating fallback.");
                }
            }
            // The returned array may be the shared buffer or a new one; only the first count
            // entries are meaningful, and the buffer is overwritten by the next query.
            return hits;
        }

        // Radial lightning around one point. The total damage is shared out across the branches;
        // the first branch lands at the centre as given, the others are snapped to the ground and
        // skipped where no ground is found.
        internal void DeployRadialLightning(Player player, Vector3 center, int branchCount, float spreadRadius, float strikeRadius, float totalDamage, float staggerDamage, float visualScale)
        {
            // Every branch receives the same share of the total.
            float branchDamage = ValheimMjolnir.Core.Gameplay.OverheadSlamMath.BranchDamage(totalDamage, branchCount);
            float offsetX = 0f;
            float offsetZ = 0f;

            for (int i = 0; i < branchCount; i++)
            {
                // The offsets are passed by reference and overwritten each iteration.
                ValheimMjolnir.Core.Gameplay.OverheadSlamMath.BranchOffset(i, branchCount, spreadRadius, ref offsetX, ref offsetZ);
                var point = new Vector3(center.x + offsetX, center.y, center.z + offsetZ);

                // Branch 0 keeps the centre's height unprobed; the others get the ground height in
                // place or are dropped.
                if (i > 0 && !TryProbeGround(point, out point.y)) continue;

                try
                {
                    // Each branch is a lightningOnly pass, so onLightningApplied fires once per
                    // branch and potency scales each share.
                    DamageDestructiblesAt(player, point, strikeRadius, branchDamage, true, staggerDamage);
                }
                catch (Exception exception)
                {
                    logger.LogError($"Mjolnir radial lightning branch {i} failed: {exception}");
                }
                // Separate try blocks keep a failed effect from cancelling damage and a failed
                // branch from stopping the rest.
                try
                {
                    MjolnirEffects.CreatePlannedLightningStrike(point, strikeRadius, config, visualScale);
                }
                catch (Exception exception)
                {
                    logger.LogWarning($"Mjolnir radial lightning presentation failed: {exception}");
                }
            }
        }

        // Strikes scatter uniformly over the disc of spreadRadius around the center (the square
        // root of a uniform draw keeps them from clumping at the middle). The total damage is
        // shared out across the strikes; a strike whose ground probe fails is skipped.
        internal void DeployStormStrikes(Player player, Vector3 center, int strikeCount, float spreadRadius, float strikeRadius, float totalDamage, float visualScale)
        {
            // Zero or negative inputs return before any random draws or strikes.
            if (strikeCount <= 0 || totalDamage <= 0f || spreadRadius <= 0f) return;

            float branchDamage = ValheimMjolnir.Core.Gameplay.OverheadSlamMath.BranchDamage(totalDamage, strikeCount);

            for (int index = 0; index < strikeCount; index++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Example: a draw of 0.25 lands at half the spread radius, not a quarter.
                float distance = spreadRadius * Mathf.Sqrt(UnityEngine.Random.value);
                var point = new Vector3(center.x + Mathf.Cos(angle) * distance, center.y, center.z + Mathf.Sin(angle) * distance);
                if (!TryProbeGround(point, out point.y)) continue;

                try
                {
                    // Stagger is a fifth of each strike's share, for example 10 for a 50-damage
                    // strike, before the multipliers in DamageDestructiblesAt.
                    DamageDestructiblesAt(player, point, strikeRadius, branchDamage, true, branchDamage * 0.2f);
                }
                catch (Exception exception)
                {
                    logger.LogError($"Mjolnir storm strike {index} failed: {exception}");
                }
                try
                {
                    MjolnirEffects.CreatePlannedLightningStrike(point, strikeRadius, config, visualScale);
                }
                catch (Exception exception)
                {
                    logger.LogWarning($"Mjolnir storm strike presentation failed: {exception}");
                }
            }
        }

        // The ground height under a strike point: the nearest upward-facing, non-trigger,
        // non-character surface in a 12 m ray cast down from 4 m above the sample. Returns false
        // when nothing is found.
        private bool TryProbeGround(Vector3 sample, out float height)
        {
            // The ray spans from 4 m above the sample to 8 m below it.
            var origin = new Vector3(sample.x, sample.y + 4f, sample.z);
            var narrowed = QueryLightningRay(origin, Vector3.down, 12f, out int hits);
            height = 0f;
            float best = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                var hit = narrowed[i];
                if (hit.collider == null || hit.distance >= best) continue;
                // Faces whose normal points up by less than 0.25 (steep walls, undersides) are
                // rejected along with characters.
                if (hit.normal.y < 0.25f || hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null) continue;
                best = hit.distance;
                height = hit.point.y;
            }
            // On failure height stays 0; callers skip the point instead of using it.
            return best < float.MaxValue;
        }

        // Colliders the synthetic lightning must pass through rather than strike: triggers,
        // the summoned hammer's world actor, and the wielder's own body. ignoreCharacters also
        // skips every character.
        internal bool ShouldIgnoreLightningCollider(Collider collider, bool ignoreCharacters)
        {
            // Both delegates are invoked for every collider tested, in every ray scan.
            var actor = resolveActor();
            var owner = resolveOwner();
            return collider.isTrigger ||
                (actor != null && collider.transform.IsChildOf(actor.transform)) ||
                (owner != null && collider.transform.IsChildOf(owner.transform)) ||
                (ignoreCharacters && collider.GetComponentInParent<Character>() != null);
        }
    }
}
