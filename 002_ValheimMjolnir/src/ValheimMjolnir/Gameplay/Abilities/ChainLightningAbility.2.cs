/*
 * Fires a timed chain of lightning arcs outward from the hammer actor's position. Start gathers
 * candidate conductors within reach: hostile characters, wet characters when wet conduction is
 * enabled, the nearest admitted conductive building pieces, and any that context.Conductors adds.
 * ChainLightningRouter then builds a route from them, checking line of effect through a callback.
 * Stamina and cooldown are spent only if that route has at least one jump. Each Tick runs
 * TickArcs, which asks the router how many jumps are due since the cast began and executes them in
 * order. Each executed jump draws a bolt, and on hostile targets it also deals damage. The lookup
 * tables filled during collection last until Clear, so jumps and line-of-effect checks can map ids
 * and points back to game objects.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities;

/// <summary>Deterministic arc cast centered on the hammer actor's authoritative position.</summary>
internal sealed class ChainLightningAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.chainlightning";
    /// <summary>
    /// This is the conductor id given to the route's origin point at the hammer.
    /// </summary>
    private const int HammerConductorId = int.MinValue;

    /// <summary>
    /// Holds a building piece's nearest collider point to the hammer, with its squared distance,
    /// for sorting and deduplication.
    /// </summary>
    private readonly struct MetalConductorCandidate
    {
        internal MetalConductorCandidate(int id, Piece piece, UnityEngine.Vector3 position, float distanceSquared)
        {
            Id = id; Piece = piece; Position = position; DistanceSquared = distanceSquared;
        }
        internal int Id { get; }
        internal Piece Piece { get; }
        internal UnityEngine.Vector3 Position { get; }
        internal float DistanceSquared { get; }
    }

    private readonly List<LightningConductor> candidates = new List<LightningConductor>();
    /// <summary>
    /// Only hostile characters are stored here, so only they can be found and damaged when their
    /// jump fires.
    /// </summary>
    private readonly Dictionary<int, Character> charactersById = new Dictionary<int, Character>();
    private readonly Dictionary<int, MetalConductorCandidate> metalCandidatesById = new Dictionary<int, MetalConductorCandidate>();
    private readonly List<MetalConductorCandidate> metalCandidates = new List<MetalConductorCandidate>();
    /// <summary>
    /// Maps a metal conductor's point to its Piece so the line-of-effect callback can pass the
    /// blocking-exempt components to Impact. Keys are point values, so two pieces at an identical
    /// point keep only the later one.
    /// </summary>
    private readonly Dictionary<ConductorPoint, UnityEngine.Component> metalComponentsByPoint = new Dictionary<ConductorPoint, UnityEngine.Component>();
    private ChainLightningRoute? route;
    private Player? owner;
    private float started;
    /// <summary>
    /// Counts the route's jumps that have already run; it is also the index of the next jump to
    /// run.
    /// </summary>
    private int executedJumps;

    public string Id => AbilityId;
    public bool IsActive => route != null;

    public bool CanStart(MjolnirAbilityContext context)
    {
        var player = context.Player;
        var actor = context.Actor;
        // route == null keeps a second cast from starting while arcs are still playing.
        return player != null && player && route == null && context.Config.EnableChainLightning.Value &&
               actor != null && actor && AbilityGate.CanStart(context, player, AbilityId, actor.Token, true);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        var player = context.Player;
        if (player == null || !player) return AbilityStartResult.InvalidState;
        if (!context.Config.EnableChainLightning.Value || route != null) return AbilityStartResult.Rejected;
        var actor = context.Actor;
        if (actor == null || !actor) return AbilityStartResult.InvalidState;
        var refusal = AbilityGate.Refuse(context, player, AbilityId, actor.Token, false, true);
        if (refusal.HasValue) return refusal.Value;
        if (!context.Stamina.CanPay(player, context.Config.ChainLightningStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.InsufficientStamina;
        }

        var hammerPosition = actor.Position;
        // Collection clears and refills every per-cast table, so the tables always reflect this
        // cast only.
        CollectConductors(context, player, hammerPosition);
        var settings = new ChainLightningSettings(context.Config.ChainLightningDamage.Value,
            context.Config.ChainLightningRetained.Value, context.Config.ChainLightningJumpDistance.Value,
            context.Config.ChainLightningMaximumJumps.Value, context.Config.ChainLightningJumpInterval.Value);
        var hammer = new LightningConductor(HammerConductorId, LightningConductorKind.HammerOrigin, ToPoint(hammerPosition));
        // The callback looks up the components at both ends of an arc; points not in the map, such
        // as characters or the hammer origin, yield null components.
        var built = ChainLightningRouter.Build(in hammer, candidates, in settings,
            (from, to) =>
            {
                metalComponentsByPoint.TryGetValue(from, out var fromComponent);
                metalComponentsByPoint.TryGetValue(to, out var toComponent);
                return context.Impact.HasLightningLineOfEffect(ToVector(in from), ToVector(in to), toComponent, true, fromComponent);
            });
        // An empty route is rejected before anything is paid or the cooldown starts; the filled
        // tables stay until the next collection or Clear.
        if (built.Jumps.Count == 0)
        {
            context.Messages.Show(player, "$msg_mjolnir_no_target");
            return AbilityStartResult.Rejected;
        }

        context.Stamina.Pay(player, context.Config.ChainLightningStamina.Value);
        context.Cooldowns.Start(AbilityId, context.Config.ChainLightningCooldown.Value);
        route = built;
        owner = player;
        started = UnityEngine.Time.time;
        executedJumps = 0;
        // Skill gain and noise sit in a try so that a failure there cannot undo a route that is
        // already committed.
        try { player.RaiseSkill(Skills.SkillType.Clubs, 1.5f); player.AddNoise(60f); }
        catch (Exception exception) { context.Logger.LogWarning($"Mjolnir chain lightning cast feedback failed: {exception}"); }
        return AbilityStartResult.Started;
    }

    private void CollectConductors(MjolnirAbilityContext context, Player player, UnityEngine.Vector3 hammerPosition)
    {
        candidates.Clear();
        charactersById.Clear();
        metalCandidatesById.Clear();
        metalCandidates.Clear();
        metalComponentsByPoint.Clear();
        // Reach is the jump distance times at least one jump. Example: 8 m with 4 maximum jumps
        // gives 32 m, so positions are compared against 1024 in squared units, which avoids square
        // roots.
        var reach = context.Config.ChainLightningJumpDistance.Value *
                    Math.Max(1, context.Config.ChainLightningMaximumJumps.Value);
        var reachSquared = reach * reach;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || !character) continue;
            var hostile = MjolnirAbilityCommon.IsHostile(player, character);
            var wet = context.Config.ChainLightningConductThroughWet.Value && IsWet(character);
            // A character qualifies only if it is hostile, or wet while wet conduction is enabled.
            if (!hostile && !wet) continue;
            var position = character.GetCenterPoint();
            if (UnityEngine.Vector3.SqrMagnitude(position - hammerPosition) > reachSquared) continue;
            var id = character.GetInstanceID();
            // A hostile character is Hostile; the wet caster becomes the Hammer kind; any other
            // wet non-hostile is Neutral.
            var kind = hostile ? LightningConductorKind.Hostile :
                (character == player ? LightningConductorKind.Hammer : LightningConductorKind.Neutral);
            if (hostile) charactersById[id] = character;
            candidates.Add(new LightningConductor(id, kind, ToPoint(position)));
        }

        CollectMetalConductors(context, hammerPosition, reach);
        // Extra conductors near the hammer are appended by context.Conductors after the characters
        // and metal pieces.
        context.Conductors.CollectNear(hammerPosition, reach, candidates);
    }

    private void CollectMetalConductors(MjolnirAbilityContext context, UnityEngine.Vector3 hammerPosition, float reach)
    {
        if (!context.Config.ChainLightningConductThroughMetal.Value) return;
        var limit = ConductorAdmissionPolicy.MetalConductorLimit(
            context.Config.ChainLightningMaximumMetalConductors.Value);
        // A limit of zero turns off metal conduction entirely.
        if (limit == 0) return;
        var mask = UnityEngine.LayerMask.GetMask("piece", "piece_nonsolid");
        // GetMask yields 0 when neither layer name exists, and the overlap is skipped in that
        // case.
        if (mask == 0) return;

        foreach (var collider in UnityEngine.Physics.OverlapSphere(
                     hammerPosition, reach, mask, UnityEngine.QueryTriggerInteraction.Ignore))
        {
            if (collider == null || !collider) continue;
            var piece = collider.GetComponentInParent<Piece>();
            if (piece == null || !piece || !piece.IsPlacedByPlayer()) continue;
            // The piece's own WearNTear is preferred, falling back to one above the collider in
            // the hierarchy.
            var wear = piece.GetComponent<WearNTear>() ?? collider.GetComponentInParent<WearNTear>();
            if (wear == null || !wear) continue;
            if (!ConductorAdmissionPolicy.IsConductiveMaterial(ToMaterialKind(wear.m_materialType))) continue;

            // A piece with several colliders is kept once, at the collider point nearest the
            // hammer.
            var closest = collider.ClosestPoint(hammerPosition);
            var distanceSquared = UnityEngine.Vector3.SqrMagnitude(closest - hammerPosition);
            var id = piece.GetInstanceID();
            if (!metalCandidatesById.TryGetValue(id, out var existing) ||
                distanceSquared < existing.DistanceSquared)
                metalCandidatesById[id] = new MetalConductorCandidate(id, piece, closest, distanceSquared);
        }

        metalCandidates.AddRange(metalCandidatesById.Values);
        // Sorting by distance and then by id gives ties a fixed order, so the same scene always
        // admits the same nearest pieces.
        metalCandidates.Sort((left, right) =>
        {
            var byDistance = left.DistanceSquared.CompareTo(right.DistanceSquared);
            return byDistance == 0 ? left.Id.CompareTo(right.Id) : byDistance;
        });
        // Only the first admitted entries of the sorted list, the nearest ones, become conductors.
        var admitted = ConductorAdmissionPolicy.AdmittedMetalConductorCount(metalCandidates.Count, limit);
        for (var index = 0; index < admitted; index++)
        {
            var metal = metalCandidates[index];
            var point = ToPoint(metal.Position);
            candidates.Add(new LightningConductor(metal.Id, LightningConductorKind.Metal, point));
            metalComponentsByPoint[point] = metal.Piece;
        }
    }

    /// <summary>True while the target stands in water or carries the wet status effect.</summary>
    private static bool IsWet(Character candidate)
    {
        var status = candidate.GetSEMan();
        return candidate.InWater() || (status != null && status.HaveStatusEffect(SEMan.s_statusEffectWet));
    }

    private static ConductorMaterialKind ToMaterialKind(WearNTear.MaterialType material)
    {
        // Unknown material values map to Other.
        return material switch
        {
            WearNTear.MaterialType.Wood => ConductorMaterialKind.Wood,
            WearNTear.MaterialType.Stone => ConductorMaterialKind.Stone,
            WearNTear.MaterialType.Iron => ConductorMaterialKind.Iron,
            WearNTear.MaterialType.HardWood => ConductorMaterialKind.HardWood,
            WearNTear.MaterialType.Marble => ConductorMaterialKind.Marble,
            WearNTear.MaterialType.Ashstone => ConductorMaterialKind.Ashstone,
            WearNTear.MaterialType.Ancient => ConductorMaterialKind.Ancient,
            _ => ConductorMaterialKind.Other
        };
    }

    private static ConductorPoint ToPoint(UnityEngine.Vector3 value)
    {
        return new ConductorPoint(value.x, value.y, value.z);
    }

    private static UnityEngine.Vector3 ToVector(in ConductorPoint value)
    {
        return new UnityEngine.Vector3(value.X, value.Y, value.Z);
    }

    /// <summary>The modifier together with the lightning key starts a cast while no route is active.</summary>
    internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
    {
        if (modifierHeld && context.Input.IsDown(context.Input.Lightning) && route == null) Start(context);
    }

    internal void TickArcs(MjolnirAbilityContext context)
    {
        var currentRoute = route;
        if (currentRoute == null) return;
        var castOwner = owner;
        // If the owner is gone or dead, the route is dropped and its remaining jumps never run.
        if (castOwner == null || !castOwner || castOwner.IsDead()) { Clear(); return; }
        var elapsed = UnityEngine.Time.time - started;
        // CountDue works from elapsed time and jumps already run; the loop is also capped by the
        // jump count, so it never indexes past the route.
        var due = ChainLightningRouter.CountDue(currentRoute, elapsed, executedJumps);
        for (var index = 0; index < due && executedJumps < currentRoute.Jumps.Count; index++)
        {
            // The jump is counted as consumed before it executes, so a failure inside it is never
            // retried.
            var jumpIndex = executedJumps++;
            var jump = currentRoute.Jumps[jumpIndex];
            ExecuteJump(context, castOwner, in jump, jumpIndex);
        }
        if (executedJumps >= currentRoute.Jumps.Count) Clear();
    }

    private void ExecuteJump(MjolnirAbilityContext context, Player castOwner, in ChainLightningJump jump, int jumpIndex)
    {
        var from = ToVector(jump.From);
        var to = ToVector(jump.To);
        try
        {
            MjolnirEffects.CreateLightningBolt(from, to, context.Config, 0.7f);
            MjolnirAudio.PlayChainJump(to, context.Config, jumpIndex);
        }
        catch (Exception exception) { context.Logger.LogWarning($"Mjolnir chain arc presentation failed: {exception}"); }

        // Non-hostile jumps are presentation only.
        if (jump.Kind != LightningConductorKind.Hostile) return;

        // The receiver may have died or been destroyed since collection, and in that case no
        // damage is dealt.
        if (!charactersById.TryGetValue(jump.ConductorId, out var receiver) || receiver == null || !receiver || receiver.IsDead()) return;

        try
        {
            context.Impact.DamageCharacter(castOwner, receiver, receiver.GetCenterPoint(), jump.Damage,
                0f, context.Config.ChainLightningKnockback.Value, true,
                context.Config.ChainLightningStagger.Value, true);
        }
        catch (Exception exception)
        {
            context.Logger.LogError($"Mjolnir chain arc {jump.Index} failed after being consumed: {exception}");
        }
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        TickArcs(context);
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        Clear();
    }

    private void Clear()
    {
        // Clear also empties every collection table, which releases references to characters and
        // pieces.
        route = null;
        owner = null;
        started = 0f;
        executedJumps = 0;
        candidates.Clear();
        charactersById.Clear();
        metalCandidatesById.Clear();
        metalCandidates.Clear();
        metalComponentsByPoint.Clear();
    }

    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
        catch (Exception exception) { context.Logger.LogWarning($"Mjolnir chain lightning force cleanup failed: {exception}"); Clear(); }
    }
}
