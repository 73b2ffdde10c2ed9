using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay;

namespace ValheimMjolnir.Worthiness;

/// <summary>
/// Patches the game events Mjolnir judges: every strike, for the wounds that turn
/// a death into a deed, the death of a creature, and the death of a player
/// character, to partition the death into "while wielded" and "naked".
/// </summary>
[HarmonyPatch]
internal static class DeedPatches
{
    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    [HarmonyPostfix]
    private static void NoteDamage(Character __instance, HitData hit)
        => MjolnirDeedObserver.Current?.ObserveDamage(__instance, hit);

    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPostfix]
    private static void NoteCreatureDeath(Character __instance)
        => MjolnirDeedObserver.Current?.ObserveDeath(__instance);

    [HarmonyPatch(typeof(Player), "OnDeath")]
    [HarmonyPostfix]
    private static void NotePlayerDeath(Player __instance)
        => MjolnirDeedObserver.Current?.ObservePlayerDeath(__instance);
}

internal sealed class MjolnirDeedObserver : IDisposable
{
    /// <summary>
    /// How long a wound is remembered without a new strike before the sweep
    /// drops it.
    /// </summary>
    private const float WoundMemorySeconds = 180f;

    /// <summary>
    /// How often the observer sweeps its own state for what ended without its
    /// knowing: creatures that walked away bleeding, and wounds left unresolved
    /// long enough to stop meaning anything.
    /// </summary>
    private const float SweepIntervalSeconds = 2f;

    /// <summary>
    /// The player record key for the guardians credited so far, separated by
    /// semicolons.
    /// </summary>
    private const string FelledGuardiansKey = "mjolnir_felled_guardians";

    private readonly MjolnirConfig config;
    private readonly MjolnirWorthinessService worthiness;
    private readonly ManualLogSource logger;
    private readonly Dictionary<int, Wound> wounds = new Dictionary<int, Wound>();
    private readonly List<int> expired = new List<int>();
    private float nextSweep;
    private bool warnedOnce;

    internal MjolnirDeedObserver(MjolnirConfig config, MjolnirWorthinessService worthiness, ManualLogSource logger)
    {
        this.config = config;
        this.worthiness = worthiness;
        this.logger = logger;
        // The last observer constructed is the one the patches reach. Dispose clears this only
        // while it is still the current one.
        Current = this;
    }

    /// <summary>
    /// The live instance the patch targets reach.
    /// </summary>
    internal static MjolnirDeedObserver Current { get; private set; }

    // ------------------------------------------------------------------
    // The three events.
    // ------------------------------------------------------------------

    /// <summary>
    /// A strike landed. Only the local player's strikes on another character are
    /// remembered.
    /// </summary>
    internal void ObserveDamage(Character victim, HitData hit)
    {
        // The second test catches a destroyed Unity object, which is not null to the first test
        // but converts to false.
        if (!ShouldObserve() || victim == null || !victim || hit == null)
        {
            return;
        }

        try
        {
            Player local = Player.m_localPlayer;
            // Only strikes by the local player count, and never strikes on itself.
            if (local == null || !local || hit.GetAttacker() != local || victim == local)
            {
                return;
            }

            // The Wound keeps the victim itself, so the sweep can tell when that object has been
            // destroyed.
            int key = victim.GetInstanceID();
            if (!wounds.TryGetValue(key, out Wound wound))
            {
                wound = new Wound(victim);
                wounds[key] = wound;
            }

            // Fleeing and fighting back are sampled at every strike. This runs from a postfix, so
            // after the hit has been handled.
            wound.Struck(UnityEngine.Time.time, IsFleeing(victim), IsFightingUs(local, victim));
        }
        catch (Exception exception)
        {
            WarnOnce("recording a wound", exception);
        }
    }

    /// <summary>
    /// A character died. The kill is judged only when the local player wounded it
    /// recently.
    /// </summary>
    internal void ObserveDeath(Character victim)
    {
        if (!ShouldObserve() || victim == null || !victim)
        {
            return;
        }

        try
        {
            int key = victim.GetInstanceID();
            bool held = wounds.TryGetValue(key, out Wound wound);
            // Removed before any early return, so every death drops its entry whether or not the
            // kill is judged.
            wounds.Remove(key);

            Player local = Player.m_localPlayer;
            // A kill too long after the last strike is not the player's deed. The window is never
            // under five seconds.
            if (local == null || !local || !held || !wound.IsRecent(UnityEngine.Time.time, this.config.SparedFleeingSeconds.Value))
            {
                return;
            }

            worthiness.RecordDeed(local, ClassifyKill(local, victim, wound));

            // Holding the line is judged on the instant of the kill: health is
            // what is left.
            if (!wound.DroveToFlight && HeldTheLine(local, victim))
            {
                // Recorded on top of the kill's own deed, so one kill can yield two deeds.
                worthiness.RecordDeed(local, WorthinessDeed.HeldTheLine);
            }
        }
        catch (Exception exception)
        {
            WarnOnce("judging a kill", exception);
        }
    }

    /// <summary>
    /// The local player died. Hammer in hand, or naked: which one decides the deed
    /// recorded. Other players are someone else's life.
    /// </summary>
    internal void ObservePlayerDeath(Player player)
    {
        if (!ShouldObserve() || player == null || !player || player != Player.m_localPlayer)
        {
            return;
        }

        try
        {
            // The wounds belong to the life that made them.
            wounds.Clear();

            // With no ability controller the player counts as unarmed. Every state other than
            // Inactive counts as wielding.
            MjolnirAbilityState wielded = MjolnirAbilityController.Current?.ActiveAbilityState ?? MjolnirAbilityState.Idle;
            worthiness.RecordDeed(player, wielded == MjolnirAbilityState.Idle ? WorthinessDeed.DiedFighting : WorthinessDeed.DiedInHubris);
        }
        catch (Exception exception)
        {
            WarnOnce("judging a death", exception);
        }
    }

    // ------------------------------------------------------------------
    // The sweep: creatures that walked away bleeding, and state gone stale.
    // ------------------------------------------------------------------

    /// <summary>
    /// Rate-limits itself so the call site needs to know nothing about how often
    /// "often" is.
    /// </summary>
    internal void Tick()
    {
        if (!ShouldObserve() || UnityEngine.Time.time < nextSweep)
        {
            return;
        }

        // Set before the try, so a sweep that throws waits out the interval instead of retrying
        // every frame.
        nextSweep = UnityEngine.Time.time + SweepIntervalSeconds;

        try
        {
            Player local = Player.m_localPlayer;
            float now = UnityEngine.Time.time;
            float grace = this.config.SparedFleeingSeconds.Value;

            // Keys are gathered here and removed afterwards, because removing from a Dictionary
            // inside its own foreach throws.
            expired.Clear();
            foreach (KeyValuePair<int, Wound> entry in wounds)
            {
                Wound wound = entry.Value;
                // Checked first, so a destroyed or stale wound is dropped with no deed. A creature
                // last struck at 100 s goes on the first sweep after 280 s.
                if (wound.IsGone || now - wound.LastStruck > WoundMemorySeconds)
                {
                    expired.Add(entry.Key);
                }
                else if (wound.DroveToFlight && !wound.Rewarded && now - wound.LastStruck >= grace)
                {
                    wound.Rewarded = true;
                    expired.Add(entry.Key);
                    worthiness.RecordDeed(local, WorthinessDeed.SparedFleeingFoe);
                }
            }

            foreach (int key in expired)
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
    /// Forgets every wound and restarts the sweep timer.
    /// </summary>
    internal void Reset()
    {
        wounds.Clear();
        expired.Clear();
        // Zero lets the very next Tick sweep at once.
        nextSweep = 0f;
    }

    public void Dispose()
    {
        Reset();
        // Disposing an observer that a newer one has replaced leaves the newer one reachable.
        if (Current == this)
        {
            Current = null;
        }
    }

    // ------------------------------------------------------------------
    // Judgement, kept apart from the events that feed and ask it.
    // ------------------------------------------------------------------

    private WorthinessDeed ClassifyKill(Player local, Character victim, Wound wound)
    {
        // Helpless things are judged apart from everything else.
        if (IsHelpless(victim))
        {
            return WorthinessDeed.StruckHelplessCreature;
        }

        // Guardians are marked down at kill time by name.
        if (victim.IsBoss())
        {
            return CreditGuardian(local, victim);
        }

        // Defence of another: the creature was fighting someone else.
        if (WasDefendingAnother(local, victim))
        {
            return WorthinessDeed.ShieldedAnother;
        }

        // The checks above take precedence in order: helpless, then guardian, then defending
        // another. A tamed guardian is therefore helpless. A chased-down kill outranks the health
        // comparisons below.
        if (WasChasedDown(wound, victim))
        {
            return WorthinessDeed.StruckFleeingFoe;
        }

        float mine = local.GetMaxHealth();
        float theirs = victim.GetMaxHealth();
        if (mine <= 0f || theirs <= 0f)
        {
            // With no positive max health the ratios mean nothing, so no deed is recorded.
            return WorthinessDeed.None;
        }

        // With 100 max health and a ratio of 1.5, a foe with 150 or more counts as stronger.
        if (theirs >= mine * this.config.StrongerFoeHealthRatio.Value)
        {
            return WorthinessDeed.DefeatedStrongerFoe;
        }

        // With a ratio of 0.5, a foe with 50 or less counts as weaker, but only if no strike ever
        // found it targeting the player.
        if (theirs <= mine * this.config.WeakerFoeHealthRatio.Value && !wound.FoughtBack)
        {
            return WorthinessDeed.PunchedDown;
        }

        return WorthinessDeed.None;
    }

    private bool WasChasedDown(Wound wound, Character victim)
    {
        // Having fled at any strike, or fleeing at the kill, qualifies. FledAt must still have
        // been set by a strike, so a creature first seen fleeing at its death is not chased down.
        // A negative grace is treated as zero.
        if (!wound.DroveToFlight && !IsFleeing(victim))
        {
            return false;
        }

        // The grace runs from the flight, not the wound: the kill must land at
        // least this much later, which is the "chasing down" of the design.
        return wound.FledAt > 0f && UnityEngine.Time.time - wound.FledAt >= UnityEngine.Mathf.Max(0f, this.config.FleeGraceSeconds.Value);
    }

    /// <summary>
    /// True when the victim's monster brain is currently targeting the local player.
    /// A monster with no target at all is not in a fight.
    /// </summary>
    private static bool IsFightingUs(Player local, Character victim)
    {
        MonsterAI brain = victim.GetBaseAI() as MonsterAI;
        if (brain == null)
        {
            return false;
        }

        Character target = ((BaseAI)brain).GetTargetCreature();
        // The middle test rules out a destroyed target.
        return target != null && target && target == local;
    }

    /// <summary>
    /// Credit for felling one named guardian. Returns FelledAGuardian when this name
    /// was not yet on the local player's record, and marks it there; a guardian
    /// already on the record counts as a stronger foe.
    /// </summary>
    private WorthinessDeed CreditGuardian(Player local, Character victim)
    {
        try
        {
            string name = victim.m_name;
            if (string.IsNullOrEmpty(name))
            {
                // A nameless guardian is never written down, so every kill of it counts as a
                // first.
                return WorthinessDeed.FelledAGuardian;
            }

            if (local.m_customData == null)
            {
                local.m_customData = new Dictionary<string, string>();
            }

            local.m_customData.TryGetValue(FelledGuardiansKey, out string existing);
            string list = existing ?? string.Empty;
            // Splitting an empty record yields one empty part, which never equals a non-empty
            // name. Matching is ordinal, so case matters.
            foreach (string part in list.Split(';'))
            {
                if (string.Equals(part, name, StringComparison.Ordinal))
                {
                    return WorthinessDeed.DefeatedStrongerFoe;
                }
            }

            // An empty record becomes "A", and "A" then becomes "A;B".
            local.m_customData[FelledGuardiansKey] = list.Length == 0 ? name : list + ";" + name;
            return WorthinessDeed.FelledAGuardian;
        }
        catch (Exception)
        {
            // Never block the kill or, worse, break a save over this.
            return WorthinessDeed.FelledAGuardian;
        }
    }

    /// <summary>
    /// True when a fair foe was felled while the local player's health was at or
    /// below the configured ratio. The caller checks flight.
    /// </summary>
    private bool HeldTheLine(Player local, Character victim)
    {
        if (IsHelpless(victim))
        {
            return false;
        }

        float max = local.GetMaxHealth();
        // Health is read after the kill. 20 of 100 is 0.2, which holds the line at a ratio of
        // 0.25.
        return max > 0f && local.GetHealth() / max <= this.config.HeldTheLineHealthRatio.Value;
    }

    /// <summary>
    /// True when the victim is a tamed creature or a player character.
    /// </summary>
    private static bool IsHelpless(Character victim)
    {
        return victim.IsTamed() || victim.IsPlayer();
    }

    /// <summary>
    /// True once the victim's health has fallen below the point where its own
    /// brain gives up and flees.
    /// </summary>
    private static bool IsFleeing(Character victim)
    {
        MonsterAI brain = victim.GetBaseAI() as MonsterAI;
        if (brain == null)
        {
            return false;
        }

        float threshold = brain.m_fleeIfLowHealth;
        // A threshold of zero or less means this creature never counts as fleeing.
        return threshold > 0f && victim.GetHealthPercentage() < threshold;
    }

    /// <summary>
    /// The creature's target right now is a player or a tame, and it is not the
    /// local player. Read off the live fight rather than a wound record of it.
    /// </summary>
    private static bool WasDefendingAnother(Player local, Character victim)
    {
        MonsterAI brain = victim.GetBaseAI() as MonsterAI;
        if (brain == null)
        {
            return false;
        }

        Character target = ((BaseAI)brain).GetTargetCreature();
        // Only a player or a tame other than the local player counts. A target of any other kind
        // does not.
        return target != null && target && target != local && (target.IsTamed() || target.IsPlayer());
    }

    /// <summary>
    /// Recording-level gate: the feature is enabled and deeds are being recorded.
    /// </summary>
    private bool ShouldObserve()
    {
        return this.config.Enabled.Value && ValheimMjolnir.Core.Gameplay.WorthinessProgressionPolicy.ShouldRecordDeeds(worthiness.IsLiving, worthiness.IsBypassed);
    }

    private void WarnOnce(string what, Exception exception)
    {
        // One flag serves every caller, so only the first failure of any kind is logged.
        if (warnedOnce)
        {
            return;
        }

        warnedOnce = true;
        logger.LogWarning($"Worthiness deed observation failed while {what}: {exception.Message}. Further failures of this kind are not logged.");
    }

    /// <summary>
    /// What one creature's current fight, as far as Mjolnir has seen it, has cost
    /// it: whether it has broken and turned, and whether it has ever fought back.
    /// </summary>
    private sealed class Wound
    {
        private readonly Character victim;

        internal Wound(Character victim) => this.victim = victim;

        internal float LastStruck { get; private set; }

        internal bool DroveToFlight { get; private set; }

        internal float FledAt { get; private set; }

        internal bool FoughtBack { get; private set; }

        internal bool Rewarded { get; set; }

        internal bool IsGone => victim == null || !victim;

        internal void Struck(float now, bool fleeing, bool fightingUs)
        {
            LastStruck = now;

            // The first moment seen running is the chase's origin; later strikes
            // on a fleeing creature do not move it.
            if (fleeing && FledAt <= 0f)
            {
                FledAt = now;
            }

            // These only ever turn on. Later strikes never clear them.
            DroveToFlight |= fleeing;
            FoughtBack |= fightingUs;
            // A fresh strike reopens the sparing reward.
            Rewarded = false;
        }

        /// <summary>
        /// A configured 0 gives a 5-second window, and 30 gives 30 seconds.
        /// </summary>
        internal bool IsRecent(float now, float within)
        {
            // Never tighter than five seconds, so a configured zero does not void
            // every kill.
            return now - LastStruck <= Math.Max(within, 5f);
        }
    }
}
