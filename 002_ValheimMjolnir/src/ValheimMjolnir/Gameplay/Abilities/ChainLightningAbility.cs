/*
 * Runs chain lightning as a timed sequence of arcs. CollectConductors fills a shared candidate
 * list with hostile characters, wet characters and player-placed conductive building pieces around
 * the hammer, and it remembers hostile characters by instance id. While a route of jumps is held
 * in route, TickArcs asks ChainLightningRouter each frame how many jumps are due since started. It
 * runs those jumps in order through ExecuteJump, which draws the bolt, plays sound and damages
 * hostile targets. Clear resets every field once the route finishes, the caster dies or the
 * ability is cancelled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class ChainLightningAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.chainlightning";
        private const int HammerConductorId = int.MinValue;

        /// <summary>
        /// Scratch collections are reused between casts and emptied by Clear. charactersById holds
        /// only hostile characters, so only they can be damaged.
        /// </summary>
        private readonly List<LightningConductor> candidates = new();
        private readonly Dictionary<int, Character> charactersById = new();
        private readonly Dictionary<int, MetalConductorCandidate> metalCandidatesById = new();
        private readonly List<MetalConductorCandidate> metalCandidates = new();
        private readonly Dictionary<ConductorPoint, Component> metalComponentsByPoint = new();
        /// <summary>
        /// The active route of jumps. A non-null value means the ability is running, and CanStart
        /// and TickInput refuse a new cast while it is set.
        /// </summary>
        private ChainLightningRoute route;
        private Player owner;
        /// <summary>
        /// Time the route began, compared with Time.time to count due jumps.
        /// </summary>
        private float started;
        /// <summary>
        /// Number of jumps already run, which is also the index of the next one.
        /// </summary>
        private int executedJumps;
        public string Id => AbilityId;
        public bool IsActive => this.route != null;

        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            var actor = context.Actor;
            return player != null
                && this.route == null
                && context.Config.EnableChainLightning.Value
                && actor != null
                && AbilityGate.CanStart(context, player, AbilityId, actor.Token);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableChainLightning.Value || this.route != null)
            {
                return AbilityStartResult.Rejected;
            }
            var actor = context.Actor;
            if (actor == null || !actor)
            {
                return AbilityStartResult.InvalidState;
            }
            var refusal = AbilityGate.Refuse(context, player, AbilityId, actor.Token, false, true);
            if (refusal.HasValue)
            {
                return refusal.Value;
            }
            // Stamina is only checked here and paid once a route with at least one jump exists, so
            // a cast that finds no target costs nothing and starts no cooldown.
            if (!context.Stamina.CanPay(player, context.Config.ChainLightningStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            // The cast centres on the hammer, not on the player.
            var hammerPosition = actor.Position;
            this.CollectConductors(context, player, hammerPosition);
            var settings = new ChainLightningSettings(
                context.Config.ChainLightningDamage.Value,
                context.Config.ChainLightningRetained.Value,
                context.Config.ChainLightningJumpDistance.Value,
                context.Config.ChainLightningMaximumJumps.Value,
                context.Config.ChainLightningJumpInterval.Value);
            var hammer = new LightningConductor(HammerConductorId, LightningConductorKind.Hammer, ToPoint(hammerPosition));
            // Endpoints that are not admitted metal points get a null component.
            var built = ChainLightningRouter.Build(in hammer, this.candidates, in settings,
                (from, to) =>
                {
                    this.metalComponentsByPoint.TryGetValue(from, out var fromComponent);
                    this.metalComponentsByPoint.TryGetValue(to, out var toComponent);
                    return context.Impact.HasLightningLineOfEffect(ToVector(in from), ToVector(in to), toComponent, true, fromComponent);
                });
            if (built.Jumps.Count == 0)
            {
                context.Messages.Show(player, "$msg_mjolnir_no_target");
                return AbilityStartResult.Rejected;
            }

            context.Stamina.Pay(player, context.Config.ChainLightningStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.ChainLightningCooldown.Value);
            this.route = built;
            this.owner = player;
            this.started = Time.time;
            this.executedJumps = 0;
            // Feedback failures are logged and never undo a cast that has already been paid for.
            try
            {
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
                player.AddNoise(60f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir chain lightning cast feedback failed: {exception}");
            }
            return AbilityStartResult.Started;
        }

        private void CollectConductors(
            MjolnirAbilityContext context,
            Player player,
            Vector3 hammerPosition)
        {
            this.candidates.Clear();
            this.charactersById.Clear();
            this.metalCandidatesById.Clear();
            this.metalCandidates.Clear();
            this.metalComponentsByPoint.Clear();
            // The search radius covers the longest possible chain. For an 8 unit jump and 4 jumps
            // it is 32, compared as 1024 against squared distances. The Max keeps one jump's reach
            // when the maximum is zero or below.
            var reach = context.Config.ChainLightningJumpDistance.Value
                * System.Math.Max(1, context.Config.ChainLightningMaximumJumps.Value);
            var reachSquared = reach * reach;
            foreach (var character in Character.GetAllCharacters())
            {
                // The second test catches Unity objects that are destroyed but not yet null
                // references.
                if (character == null || !character)
                {
                    continue;
                }
                var hostile = MjolnirAbilityCommon.IsHostile(player, character);
                var wetConductor = context.Config.ChainLightningConductThroughWet.Value
                    && IsWet(character);
                if (!hostile && !wetConductor)
                {
                    continue;
                }

                var position = character.GetCenterPoint();
                if ((position - hammerPosition).sqrMagnitude > reachSquared)
                {
                    continue;
                }

                var instanceId = character.GetInstanceID();
                // Hostility takes precedence. A non-hostile wet character is tagged Hammer when it
                // is the player and Player otherwise.
                var kind = hostile
                    ? LightningConductorKind.Enemy
                    : character == player
                        ? LightningConductorKind.Hammer
                        : LightningConductorKind.Player;
                if (hostile)
                {
                    this.charactersById[instanceId] = character;
                }
                this.candidates.Add(new LightningConductor(
                    instanceId,
                    kind,
                    ToPoint(position)));
            }
            this.CollectMetalConductors(context, hammerPosition, reach);
            // Hands the same list to context.Conductors to add what it finds within the same
            // reach, after characters and metal.
            context.Conductors.CollectNear(
                hammerPosition,
                reach,
                this.candidates,
                null);
        }

        /// <summary>
        /// Admits player-placed building pieces of conductive material within reach, nearest first,
        /// up to the configured limit. Each piece counts once, at the point of its colliders
        /// closest to the hammer.
        /// </summary>
        private void CollectMetalConductors(
            MjolnirAbilityContext context,
            Vector3 hammerPosition,
            float reach)
        {
            if (!context.Config.ChainLightningConductThroughMetal.Value)
            {
                return;
            }
            // A capacity of zero ends the search before any physics query, as does a mask of zero
            // when neither layer name exists.
            var capacity = ConductorAdmissionPolicy.MetalConductorLimit(
                context.Config.ChainLightningMaximumMetalConductors.Value);
            if (capacity == 0)
            {
                return;
            }
            var layer = LayerMask.GetMask("piece", "piece_nonsolid");
            if (layer == 0)
            {
                return;
            }

            foreach (var collider in Physics.OverlapSphere(
                hammerPosition, reach, layer, QueryTriggerInteraction.Ignore))
            {
                if (collider == null || !collider)
                {
                    continue;
                }
                var piece = collider.GetComponentInParent<Piece>();
                if (piece == null || !piece || !piece.IsPlacedByPlayer())
                {
                    continue;
                }
                // The wear component is looked for on the piece first, then above the hit
                // collider.
                var wear = piece.GetComponent<WearNTear>()
                    ?? collider.GetComponentInParent<WearNTear>();
                if (wear == null || !wear
                    || !ConductorAdmissionPolicy.IsConductiveMaterial(
                        ToMaterialKind(wear.m_materialType)))
                {
                    continue;
                }
                // A piece with several colliders is found several times. The dictionary, keyed by
                // the piece's instance id, keeps whichever closest point is nearest.
                var point = collider.ClosestPoint(hammerPosition);
                var distanceSquared = (point - hammerPosition).sqrMagnitude;
                var id = piece.GetInstanceID();
                var candidate = new MetalConductorCandidate(id, piece, point, distanceSquared);
                if (!this.metalCandidatesById.TryGetValue(id, out var existing)
                    || candidate.DistanceSquared < existing.DistanceSquared)
                {
                    this.metalCandidatesById[id] = candidate;
                }
            }
            this.metalCandidates.AddRange(this.metalCandidatesById.Values);
            // Ties in distance are broken by id, so the admitted set does not depend on the order
            // in which the physics query returned colliders.
            this.metalCandidates.Sort((left, right) =>
            {
                var distance = left.DistanceSquared.CompareTo(right.DistanceSquared);
                return distance == 0 ? left.Id.CompareTo(right.Id) : distance;
            });
            var admitted = ConductorAdmissionPolicy.AdmittedMetalConductorCount(
                this.metalCandidates.Count, capacity);
            for (var index = 0; index < admitted; index++)
            {
                var metal = this.metalCandidates[index];
                var point = ToPoint(metal.Position);
                this.candidates.Add(new LightningConductor(
                    metal.Id,
                    LightningConductorKind.MetalStructure,
                    point));
                // Maps each admitted point back to its piece.
                this.metalComponentsByPoint[point] = metal.Piece;
            }
        }

        /// <summary>
        /// A character is wet when it is in water or carries the wet status; a missing status
        /// manager counts as not wet.
        /// </summary>
        private static bool IsWet(Character candidate)
        {
            var status = candidate.GetSEMan();
            return candidate.InWater()
                || (status?.HaveStatusEffect(SEMan.s_statusEffectWet) ?? false);
        }

        /// <summary>
        /// Material types without a case become Unknown.
        /// </summary>
        private static ConductorMaterialKind ToMaterialKind(
            WearNTear.MaterialType material)
        {
            return material switch
            {
                WearNTear.MaterialType.Wood => ConductorMaterialKind.Wood,
                WearNTear.MaterialType.Stone => ConductorMaterialKind.Stone,
                WearNTear.MaterialType.Iron => ConductorMaterialKind.Metal,
                WearNTear.MaterialType.HardWood => ConductorMaterialKind.HardWood,
                WearNTear.MaterialType.Marble => ConductorMaterialKind.Marble,
                WearNTear.MaterialType.Ancient => ConductorMaterialKind.Ancient,
                WearNTear.MaterialType.Ashstone => ConductorMaterialKind.Ashstone,
                _ => ConductorMaterialKind.Unknown
            };
        }

        private static ConductorPoint ToPoint(Vector3 value)
        {
            return new ConductorPoint(value.x, value.y, value.z);
        }

        private static Vector3 ToVector(in ConductorPoint value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        internal void TickInput(
            MjolnirAbilityContext context,
            Player player,
            bool modifierHeld)
        {
            // Starts only on a fresh press of the lightning key with the modifier held and no
            // route running.
            if (!modifierHeld || !context.Input.IsDown(context.Input.Lightning)
                || this.route != null)
            {
                return;
            }

            this.Start(context);
        }

        internal void TickArcs(MjolnirAbilityContext context)
        {
            var active = this.route;
            if (active == null)
            {
                return;
            }

            // If the caster has been destroyed or has died, the rest of the route is dropped.
            var castOwner = this.owner;
            if (castOwner == null || !castOwner || castOwner.IsDead())
            {
                this.Clear();
                return;
            }
            // CountDue turns the time elapsed since the start and the jumps already run into the
            // number to run this frame. The loop therefore allows several jumps in one frame.
            var due = ChainLightningRouter.CountDue(
                active,
                Time.time - this.started,
                this.executedJumps);
            for (var repeat = 0; repeat < due; repeat++)
            {
                if (this.executedJumps >= active.Jumps.Count)
                {
                    break;
                }
                // The counter advances before the jump runs, so a jump that throws is counted as
                // done and never replayed.
                var jumpIndex = this.executedJumps++;
                this.ExecuteJump(
                    context,
                    castOwner,
                    active.Jumps[jumpIndex],
                    jumpIndex);
            }
            // Once every jump has run, the route and all collections are released.
            if (this.executedJumps >= active.Jumps.Count)
            {
                this.Clear();
            }
        }

        private void ExecuteJump(
            MjolnirAbilityContext context,
            Player castOwner,
            in ChainLightningJump jump,
            int jumpIndex)
        {
            var from = ToVector(jump.From);
            var to = ToVector(jump.To);
            // Bolt and sound have their own try, so a presentation failure still lets the damage
            // below apply.
            try
            {
                MjolnirEffects.CreateLightningBolt(from, to, context.Config, 0.7f);
                MjolnirAudio.PlayChainJump(to, context.Config, jumpIndex);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir chain arc presentation failed: {exception}");
            }

            // Only hostile jumps whose character is still recorded, not destroyed and alive take
            // damage. Wet, metal and hammer jumps only show the bolt and play sound.
            if (jump.Kind != LightningConductorKind.Enemy
                || !this.charactersById.TryGetValue(
                    jump.ConductorId,
                    out var candidate)
                || candidate == null
                || !candidate
                || candidate.IsDead())
            {
                return;
            }
            try
            {
                // Damage is the amount the route assigned to this jump; knockback and stagger come
                // from configuration.
                context.Impact.DamageCharacter(
                    castOwner,
                    candidate,
                    candidate.GetCenterPoint(),
                    jump.Damage,
                    0f,
                    context.Config.ChainLightningKnockback.Value,
                    true,
                    context.Config.ChainLightningStagger.Value,
                    true);
            }
            catch (Exception exception)
            {
                // The message says the jump was already consumed, because executedJumps advanced
                // before this call.
                context.Logger.LogError(
                    $"Mjolnir chain arc {jump.Index} failed after being consumed: {exception}");
            }
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            this.TickArcs(context);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            this.Clear();
        }

        /// <summary>
        /// Returns the ability to idle: IsActive becomes false and every reused collection is
        /// emptied.
        /// </summary>
        private void Clear()
        {
            this.route = null;
            this.owner = null;
            this.started = 0f;
            this.executedJumps = 0;
            this.candidates.Clear();
            this.charactersById.Clear();
            this.metalCandidatesById.Clear();
            this.metalCandidates.Clear();
            this.metalComponentsByPoint.Clear();
        }

        /// <summary>
        /// Snapshot of one metal piece: its instance id, the piece itself, its closest point to the
        /// hammer and that point's squared distance.
        /// </summary>
        private readonly struct MetalConductorCandidate
        {
            internal int Id { get; }
            internal Piece Piece { get; }
            internal Vector3 Position { get; }
            internal float DistanceSquared { get; }

            internal MetalConductorCandidate(
                int id,
                Piece piece,
                Vector3 position,
                float distanceSquared)
            {
                this.Id = id;
                this.Piece = piece;
                this.Position = position;
                this.DistanceSquared = distanceSquared;
            }
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                this.Cancel(context, AbilityCancelReason.ExceptionRecovery);
            }
            catch (Exception exception)
            {
                // After logging, Clear is called directly so the ability is left idle even when
                // Cancel fails.
                context.Logger.LogWarning(
                    $"Mjolnir chain lightning force cleanup failed: {exception}");
                this.Clear();
            }
        }
    }
}
