/*
 * Damage, death, player-death and tick events from callers feed one observer, which keeps a table
 * of wounds keyed by the victim's instance id. Damage from the local player creates or refreshes a
 * wound, noting whether the foe was fleeing or targeting the player. A death removes the wound
 * and, if it was recent, turns it into a classified kill deed, plus a held-the-line deed when the
 * player is low on health. A throttled sweep rewards foes that fled and were left alone, and drops
 * destroyed or stale wounds. Every entry point is gated by config and policy, and catches
 * exceptions, logging only the first.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay;

namespace ValheimMjolnir.Worthiness;

// Watches the local player's fights and records worthiness deeds. Every
// foe the player wounds is remembered for a few minutes, and the way it
// dies decides the deed. When deeds are not being recorded, the observer
// does nothing.
internal sealed class MjolnirDeedObserver : IDisposable
{
    /// <summary>
    /// Set by the constructor to the newest instance. Dispose clears it only while it still points
    /// at that instance, so disposing an older observer never clears a newer one.
    /// </summary>
    internal static MjolnirDeedObserver? Current { get; private set; }

    /// <summary>
    /// A wound not struck again within this many seconds is dropped by the sweep, whatever its
    /// flight state.
    /// </summary>
    private const float WoundMemorySeconds = 180f;
    private const float SweepIntervalSeconds = 2f;
    /// <summary>
    /// Key in the player's custom data holding a semicolon-separated list of guardian names already
    /// credited.
    /// </summary>
    private const string FelledGuardiansKey = "mjolnir_felled_guardians";

    private readonly MjolnirConfig config;
    private readonly MjolnirWorthinessService worthiness;
    private readonly ManualLogSource logger;
    /// <summary>
    /// Keyed by Unity instance id. An entry lives from the first hit until death, sweep expiry,
    /// reward, player death or Reset.
    /// </summary>
    private readonly Dictionary<int, Wound> wounds = new();
    /// <summary>
    /// Scratch list reused by Tick so that keys are removed only after enumeration ends, since
    /// changing a Dictionary while iterating it throws.
    /// </summary>
    private readonly List<int> expired = new();

    private float nextSweep;
    private bool warnedOnce;

    internal MjolnirDeedObserver(
        MjolnirConfig config,
        MjolnirWorthinessService worthiness,
        ManualLogSource logger)
    {
        this.config = config;
        this.worthiness = worthiness;
        this.logger = logger;
        Current = this;
    }

    internal void ObserveDamage(Character victim, HitData hit)
    {
        // The bool checks use Unity's overloaded operator, which also rejects destroyed objects,
        // not just null references.
        if (!ShouldObserve() || victim == null || !victim || hit == null)
        {
            return;
        }

        try
        {
            var local = Player.m_localPlayer;
            if (local == null || !local || hit.GetAttacker() != local || victim == local)
            {
                return;
            }

            var key = victim.GetInstanceID();
            if (!wounds.TryGetValue(key, out var wound))
            {
                wound = new Wound(victim);
                wounds[key] = wound;
            }

            wound.Struck(Time.time, IsFleeing(victim), IsFightingUs(local, victim));
        }
        catch (Exception exception)
        {
            WarnOnce("recording a wound", exception);
        }
    }

    internal void ObserveDeath(Character victim)
    {
        if (!ShouldObserve() || victim == null || !victim)
        {
            return;
        }

        try
        {
            // Only foes the local player wounded recently are judged.
            var key = victim.GetInstanceID();
            var recorded = wounds.TryGetValue(key, out var wound);
            // The entry is removed before any check, so a dead foe never lingers for the sweep,
            // even when its death is not judged.
            wounds.Remove(key);

            var local = Player.m_localPlayer;
            if (local == null || !local || !recorded
                || !wound!.IsRecent(Time.time, config.SparedFleeingSeconds.Value))
            {
                return;
            }

            worthiness.RecordDeed(local, ClassifyKill(local, victim, wound!));

            // A kill made while badly wounded also counts as holding the line.
            if (!wound!.DroveToFlight && HeldTheLine(local, victim))
            {
                worthiness.RecordDeed(local, WorthinessDeed.HeldTheLine);
            }
        }
        catch (Exception exception)
        {
            WarnOnce("judging a kill", exception);
        }
    }

    internal void ObservePlayerDeath(Player player)
    {
        if (!ShouldObserve() || player == null || !player || player != Player.m_localPlayer)
        {
            return;
        }

        try
        {
            // Death ends every fight in progress.
            wounds.Clear();

            // Dying while an ability is active is judged differently from
            // an ordinary death.
            var state = MjolnirAbilityController.Current?.ActiveAbilityState
                        ?? MjolnirAbilityState.Inactive;
            // A missing ability controller is treated as inactive, which gives Fell.
            worthiness.RecordDeed(
                player,
                state == MjolnirAbilityState.Inactive
                    ? WorthinessDeed.Fell
                    : WorthinessDeed.DiedWieldingGrace);
        }
        catch (Exception exception)
        {
            WarnOnce("judging a death", exception);
        }
    }

    // Foes driven to flight and left alone long enough count as spared;
    // wounds that are gone or too old are forgotten.
    internal void Tick()
    {
        // The check uses game time. nextSweep starts at zero, so the first call after Reset sweeps
        // at once.
        if (!ShouldObserve() || Time.time < nextSweep)
        {
            return;
        }

        nextSweep = Time.time + SweepIntervalSeconds;

        try
        {
            var local = Player.m_localPlayer;
            var now = Time.time;
            var spared = config.SparedFleeingSeconds.Value;

            expired.Clear();
            foreach (var entry in wounds)
            {
                var wound = entry.Value;
                if (wound.IsGone || now - wound.LastStruck > WoundMemorySeconds)
                {
                    expired.Add(entry.Key);
                    continue;
                }

                if (!wound.DroveToFlight || wound.Rewarded)
                {
                    continue;
                }

                // Example: with SparedFleeingSeconds at 10, a foe that fled and was last hit at
                // 100 s is spared on the first sweep at or after 110 s. Hitting it again resets
                // LastStruck and restarts the wait.
                if (now - wound.LastStruck < spared)
                {
                    continue;
                }

                // The wound is marked and queued for removal, so one flight is rewarded once.
                wound.Rewarded = true;
                expired.Add(entry.Key);
                worthiness.RecordDeed(local, WorthinessDeed.SparedFleeing);
            }

            foreach (var key in expired)
            {
                wounds.Remove(key);
            }

            expired.Clear();
        }
        catch (Exception exception)
        {
            WarnOnce("sweeping wounds", exception);
        }
    }

    /// <summary>
    /// Also makes the next Tick sweep immediately. The static Current is left untouched.
    /// </summary>
    internal void Reset()
    {
        wounds.Clear();
        expired.Clear();
        nextSweep = 0f;
    }

    public void Dispose()
    {
        Reset();
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    private WorthinessDeed ClassifyKill(
        Player local,
        Character victim,
        Wound wound)
    {
        // Checks run in a fixed order and the first match wins. A tamed boss counts as
        // SoughtOutTheHelpless, and a fleeing boss is still credited as a guardian.
        if (IsHelpless(victim))
        {
            return WorthinessDeed.SoughtOutTheHelpless;
        }

        if (victim.IsBoss())
        {
            return CreditGuardian(local, victim);
        }

        if (WasDefendingAnother(local, victim))
        {
            return WorthinessDeed.DefenderliKilling;
        }

        if (WasChasedDown(wound, victim))
        {
            return WorthinessDeed.ChasedDownWhatFled;
        }

        var localMax = local.GetMaxHealth();
        var foeMax = victim.GetMaxHealth();
        // Zero or negative max health on either side yields None before any ratio is tested.
        if (localMax <= 0f || foeMax <= 0f)
        {
            return WorthinessDeed.None;
        }

        // Example: with local max 100 and StrongerFoeHealthRatio 1.5, a foe of 150 or more max
        // health is stronger. With WeakerFoeHealthRatio 0.5, one of 50 or less is weaker, but only
        // if it never targeted the player.
        if (foeMax >= localMax * config.StrongerFoeHealthRatio.Value)
        {
            return WorthinessDeed.FeltedTheStronger;
        }

        if (foeMax <= localMax * config.WeakerFoeHealthRatio.Value
            && !wound.FoughtBack)
        {
            // Only a weaker foe that never turned on the player.
            return WorthinessDeed.FeltedTheWeaker;
        }

        return WorthinessDeed.None;
    }

    private bool WasChasedDown(Wound wound, Character victim)
    {
        // A foe that fled at some hit, or one fleeing at death, qualifies only when FledAt was set
        // by a hit made while it fled. The kill must also come at least FleeGraceSeconds later,
        // with a negative setting treated as zero.
        if (!wound.DroveToFlight && !IsFleeing(victim))
        {
            return false;
        }

        return wound.FledAt > 0f
               && Time.time - wound.FledAt >= Mathf.Max(0f, config.FleeGraceSeconds.Value);
    }

    private static bool IsFightingUs(Player local, Character victim)
    {
        if (victim.GetBaseAI() is not MonsterAI monsterAi)
        {
            return false;
        }

        // This is true only when the monster's AI currently targets the local player. Any AI other
        // than a monster's never counts.
        var target = monsterAi.GetTargetCreature();
        return target != null && target && target == local;
    }

    // A guardian is credited once per internal name. A guardian felled
    // before counts only as felling a stronger foe.
    private WorthinessDeed CreditGuardian(Player local, Character victim)
    {
        try
        {
            var internalName = victim.m_name;
            // A nameless guardian is always credited, and nothing is stored for it.
            if (string.IsNullOrEmpty(internalName))
            {
                return WorthinessDeed.FeltedAGuardian;
            }

            var customData = local.m_customData ??= new Dictionary<string, string>();
            customData.TryGetValue(FelledGuardiansKey, out var recorded);
            var felled = recorded ?? string.Empty;
            // Splitting an empty record gives one empty entry, which cannot match a non-empty
            // name. Example: with a record of "A;B", a victim named "B" returns FeltedTheStronger,
            // and a victim named "C" stores "A;B;C".
            foreach (var name in felled.Split(';'))
            {
                if (string.Equals(name, internalName, StringComparison.Ordinal))
                {
                    return WorthinessDeed.FeltedTheStronger;
                }
            }

            customData[FelledGuardiansKey] = felled.Length == 0
                ? internalName
                : felled + ";" + internalName;
            return WorthinessDeed.FeltedAGuardian;
        }
        catch (Exception)
        {
            // The first worthy deed against a guardian is never denied.
            return WorthinessDeed.FeltedAGuardian;
        }
    }

    // A kill of a foe that is not helpless, made at low health. The caller checks flight.
    private bool HeldTheLine(Player local, Character victim)
    {
        if (IsHelpless(victim))
        {
            return false;
        }

        var localMax = local.GetMaxHealth();
        // Example: with HeldTheLineHealthRatio 0.25, a player at 20 of 100 health (0.2) qualifies,
        // and one at 30 does not.
        return localMax > 0f
               && local.GetHealth() / localMax <= config.HeldTheLineHealthRatio.Value;
    }

    private static bool IsHelpless(Character victim)
    {
        // Tamed creatures and other players.
        return victim.IsTamed() || victim.IsPlayer();
    }

    private static bool IsFleeing(Character victim)
    {
        // A monster whose flee threshold is zero or less never counts as fleeing. Otherwise it
        // counts while its health percentage is below that threshold.
        if (victim.GetBaseAI() is not MonsterAI ai || ai.m_fleeIfLowHealth <= 0f)
        {
            return false;
        }

        return victim.GetHealthPercentage() < ai.m_fleeIfLowHealth;
    }

    private static bool WasDefendingAnother(Player local, Character victim)
    {
        if (victim.GetBaseAI() is not MonsterAI ai)
        {
            return false;
        }

        var target = ai.GetTargetCreature();
        // This is true when the monster targets a tamed creature or another player rather than the
        // local player.
        return target != null
               && target
               && target != local
               && (target.IsTamed() || target.IsPlayer());
    }

    private bool ShouldObserve()
    {
        // Every entry point checks this first. Turning the config or the policy off stops
        // recording and sweeping, but remembered wounds are kept.
        return config.Enabled.Value
               && WorthinessProgressionPolicy.ShouldRecordDeeds(
                   worthiness.IsLiving,
                   worthiness.IsBypassed);
    }

    private void WarnOnce(string what, Exception exception)
    {
        // One flag covers every operation, so after the first logged failure all later ones, of
        // any kind, are silent.
        if (warnedOnce)
        {
            return;
        }

        warnedOnce = true;
        logger.LogWarning(
            $"Worthiness deed observation failed while {what}: {exception.Message}. "
            + "Further failures of this kind are not logged.");
    }

    /// <summary>
    /// IsGone reads the primary-constructor parameter. All other state builds up across hits.
    /// </summary>
    private sealed class Wound(Character victim)
    {
        internal float LastStruck { get; private set; }
        internal bool DroveToFlight { get; private set; }
        internal float FledAt { get; private set; }
        internal bool FoughtBack { get; private set; }
        internal bool Rewarded { get; set; }

        internal bool IsGone => victim == null || !victim;

        internal void Struck(float now, bool fleeing, bool fightingUs)
        {
            LastStruck = now;
            // FledAt keeps the time of the first hit landed while the foe fled. Later fleeing hits
            // do not move it.
            if (fleeing && FledAt <= 0f)
            {
                FledAt = now;
            }

            // Both flags are sticky: once set, they stay set for the life of the wound.
            DroveToFlight |= fleeing;
            FoughtBack |= fightingUs;
            // A wound struck again is a new act, weighed anew.
            Rewarded = false;
        }

        internal bool IsRecent(float now, float within)
        {
            return now - LastStruck <= Math.Max(within, 5f);
        }
    }
}
