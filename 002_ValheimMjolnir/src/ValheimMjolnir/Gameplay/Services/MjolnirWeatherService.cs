/*
 * Temporarily overrides the game's weather with a named storm and later hands it back. TryForce
 * records the existing forced value, the owning EnvMan and the weather active at that moment. It
 * then either queues a native transition through reflected EnvMan members or writes the force at
 * once. TickTransition must be called repeatedly to drive a queued transition, and it writes the
 * force once the storm has arrived. Restore clears all recorded state first and then undoes
 * whichever step was reached, unless another writer has changed the forced value since.
 * IsTransitioningOut reports a timed window after a restore that moves from wet to dry weather.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Services;

/// <summary>
/// Storm-environment override used by Summon the Storm.
///
/// Uses Valheim's forced-environment path, transitioning in and out through
/// EnvMan's native environment queue when its members are available, and
/// restores the forced reference value that existed before the effect began.
/// </summary>
internal sealed class MjolnirWeatherService
{
    /// <summary>
    /// Public and non-public instance members are both searched, so lookups succeed whatever the
    /// members' access level.
    /// </summary>
    private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Null when the field is absent; TryForce then always refuses and DescribeForcedEnvironment
    /// reports the build as unsupported.
    /// </summary>
    private static readonly FieldInfo? ForceEnvField = typeof(EnvMan).GetField(
        "m_forceEnv",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Matched by its single EnvSetup parameter. The QueueEnvironment helper throws when this is
    /// null, and every call to it is reached only when GradualTransitionsAvailable held at the time
    /// the override began.
    /// </summary>
    private static readonly MethodInfo? QueueEnvironmentMethod = typeof(EnvMan).GetMethod(
        "QueueEnvironment",
        MemberFlags,
        null,
        new[] { typeof(EnvSetup) },
        null);

    /// <summary>
    /// These four fields and the queue method must all resolve for gradual transitions; the
    /// null-forgiving uses further down rely on GradualTransitionsAvailable being checked first.
    /// </summary>
    private static readonly FieldInfo? CurrentEnvField = typeof(EnvMan).GetField("m_currentEnv", MemberFlags);
    private static readonly FieldInfo? PreviousEnvField = typeof(EnvMan).GetField("m_prevEnv", MemberFlags);
    private static readonly FieldInfo? NextEnvField = typeof(EnvMan).GetField("m_nextEnv", MemberFlags);
    private static readonly FieldInfo? TransitionTimerField = typeof(EnvMan).GetField("m_transitionTimer", MemberFlags);

    private readonly ManualLogSource logger;
    /// <summary>
    /// Name of the storm while an override is held; null means idle, and every entry point checks
    /// it first.
    /// </summary>
    private string? forcedEnvironment;
    /// <summary>
    /// Forced value found before the override. TryForce proceeds only when that value was empty, so
    /// once set this is the empty string.
    /// </summary>
    private string? previousEnvironment;
    /// <summary>
    /// EnvMan instance the override was applied to; if a different instance is reported later,
    /// StillHolding is false and Restore leaves the weather alone.
    /// </summary>
    private EnvMan? owner;
    /// <summary>
    /// Weather active when the storm was summoned. It is written back beneath the force once the
    /// storm is written, and it is the destination when an unfinished transition is reversed.
    /// </summary>
    private EnvSetup? environmentBeforeSummon;
    /// <summary>
    /// False while the native transition is still heading toward the storm, and true once
    /// SetForceEnvironment has written the storm name.
    /// </summary>
    private bool forceWritten;
    /// <summary>
    /// Seconds accumulated since the storm was last queued, compared against the native transition
    /// duration.
    /// </summary>
    private float transitionElapsed;
    /// <summary>
    /// Time.time until which IsTransitioningOut is true; 0 means no window is open.
    /// </summary>
    private float selfGeneratedWeatherUntil;
    /// <summary>
    /// Makes ValidateConfiguredEnvironment warn at most once until ResetValidation clears it.
    /// </summary>
    private bool validated;

    internal bool IsForcing => forcedEnvironment is not null;

    internal bool IsTransitioningOut => Time.time < selfGeneratedWeatherUntil;

    /// <summary>
    /// True only while the same EnvMan still carries the forced value this service expects. That
    /// value is the storm name once written; before that it is the prior empty value, because a
    /// queued transition forces nothing yet.
    /// </summary>
    internal bool StillHolding
    {
        get
        {
            if (forcedEnvironment is null)
            {
                return false;
            }

            var environment = ResolveEnvMan();
            if (environment == null ||
                !ReferenceEquals(environment, owner) ||
                !TryReadForcedEnvironment(environment, out var current))
            {
                return false;
            }

            // Example: mid-transition with forceWritten false, the expected value is empty; if
            // another writer forces an environment meanwhile, the comparison fails and the hold
            // counts as lost.
            var expected = forceWritten ? forcedEnvironment : previousEnvironment ?? string.Empty;
            return string.Equals(current ?? string.Empty, expected, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Gradual transitions need all five reflected members. If even one is missing, TryForce and
    /// Restore use immediate SetForceEnvironment calls instead.
    /// </summary>
    private static bool GradualTransitionsAvailable =>
        QueueEnvironmentMethod is not null &&
        CurrentEnvField is not null &&
        PreviousEnvField is not null &&
        NextEnvField is not null &&
        TransitionTimerField is not null;

    /// <summary>
    /// Status text: unsupported, none, the storm noted as transitioning in, the storm alone while
    /// it is held, or the storm marked overridden once something else changed the forced value.
    /// </summary>
    internal string DescribeForcedEnvironment()
    {
        if (ForceEnvField is null)
        {
            return "unsupported on this game build";
        }

        if (forcedEnvironment is null)
        {
            return "none";
        }

        if (!forceWritten && StillHolding)
        {
            return forcedEnvironment + " (transitioning in)";
        }

        return StillHolding ? forcedEnvironment : forcedEnvironment + " (overridden)";
    }

    /// <summary>
    /// The reflected members are static, so these warnings reflect the game build and cannot change
    /// after construction.
    /// </summary>
    internal MjolnirWeatherService(ManualLogSource logger)
    {
        this.logger = logger;

        if (ForceEnvField is null)
        {
            logger.LogWarning(
                "Mjolnir could not find EnvMan.m_forceEnv on this build of Valheim; Summon the Storm will refuse rather than force weather it cannot give back.");
        }

        if (!GradualTransitionsAvailable)
        {
            logger.LogWarning(
                "Mjolnir could not find Valheim's environment-transition members; Summon the Storm will fall back to immediate weather changes on this game build.");
        }
    }

    /// <summary>
    /// Case-insensitive match against EnvMan's environment list. Returns false for an empty name, a
    /// missing EnvMan or a failed lookup; failures are logged, not thrown.
    /// </summary>
    internal bool IsEnvironmentAvailable(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        try
        {
            List<EnvSetup>? environments = ResolveEnvMan()?.m_environments;
            if (environments == null)
            {
                return false;
            }

            foreach (var setup in environments)
            {
                if (setup is not null && string.Equals(setup.m_name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Mjolnir could not look up environment '{name}': {ex}");
            return false;
        }
    }

    /// <summary>
    /// Records the current forced value and environment as the restoration
    /// reference, then either queues a native transition toward the target or
    /// forces it immediately when transitions are unavailable.
    /// </summary>
    internal bool TryForce(string environmentName)
    {
        // Refuses while already forcing, so a second call can never overwrite the recorded
        // restoration reference.
        if (string.IsNullOrEmpty(environmentName) || IsForcing || ForceEnvField is null)
        {
            return false;
        }

        try
        {
            var environment = ResolveEnvMan();
            if (environment == null)
            {
                return false;
            }

            if (!TryReadForcedEnvironment(environment, out var forced))
            {
                return false;
            }

            var existing = forced ?? string.Empty;
            // Any existing force causes a refusal. Restore therefore only ever returns to an empty
            // value, and the service never takes over weather that something else forced.
            if (!string.IsNullOrEmpty(existing))
            {
                logger.LogInfo(
                    $"Mjolnir will not summon a storm: the forced environment is already '{existing}'.");
                return false;
            }

            // Both the target and the current environment must exist before any state is recorded,
            // so a failed lookup leaves the service idle.
            var target = FindEnvironment(environment, environmentName);
            var current = environment.GetCurrentEnvironment();
            if (target is null || current is null)
            {
                return false;
            }

            previousEnvironment = existing;
            owner = environment;
            forcedEnvironment = target.m_name;
            environmentBeforeSummon = current.Clone();
            // Clearing selfGeneratedWeatherUntil ends any drying window left over from an earlier
            // restore before the new storm starts.
            transitionElapsed = 0f;
            selfGeneratedWeatherUntil = 0f;

            // A zero, negative, NaN or infinite native duration yields 0, which forces the storm
            // immediately even when transitions are available.
            var duration = NativeTransitionDuration(environment);
            if (GradualTransitionsAvailable && duration > 0f)
            {
                // The queue path leaves m_forceEnv untouched; the storm is written only after
                // TickTransition sees it arrive.
                QueueEnvironment(environment, target);
                forceWritten = false;
                logger.LogDebug($"Mjolnir began a {duration:0.0}s transition to '{environmentName}'.");
            }
            else
            {
                forceWritten = true;
                environment.SetForceEnvironment(target.m_name);
                logger.LogDebug($"Mjolnir forced the environment to '{environmentName}'.");
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Mjolnir failed to force the environment: {ex}");
            // Restore clears whatever was recorded before the exception, so a partial setup cannot
            // leave the service stuck in the forcing state.
            Restore();
            return false;
        }
    }

    /// <summary>
    /// Advances an in-progress transition and reports whether the override is
    /// still held. Once the target environment is reached it is written as the
    /// forced environment.
    /// </summary>
    internal bool TickTransition(float deltaTime)
    {
        try
        {
            // An exception is reported as a lost hold, so callers handle a failure the same way as
            // being overridden.
            return TickTransitionCore(deltaTime);
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Mjolnir could not advance the storm transition: {ex}");
            return false;
        }
    }

    private bool TickTransitionCore(float deltaTime)
    {
        if (forcedEnvironment is null)
        {
            return false;
        }

        // Once the storm is written, the only remaining question is whether something else has
        // replaced the force.
        if (forceWritten)
        {
            return StillHolding;
        }

        if (!StillHolding)
        {
            return false;
        }

        // NaN, infinite or negative frame times add nothing, so a bad delta cannot finish the
        // transition early.
        transitionElapsed += float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) ? 0f : Math.Max(0f, deltaTime);

        var environment = ResolveEnvMan();
        if (environment == null)
        {
            return false;
        }

        var target = forcedEnvironment;
        // While EnvMan has a queued next environment, the blend is still in flight. If that queued
        // environment is not the storm, the storm is queued again and the timer restarts.
        if (NextEnvField?.GetValue(environment) is EnvSetup next)
        {
            if (!string.Equals(next.m_name, target, StringComparison.Ordinal))
            {
                var setup = FindEnvironment(environment, target);
                if (setup is null)
                {
                    return false;
                }

                QueueEnvironment(environment, setup);
                transitionElapsed = 0f;
            }

            return true;
        }

        // With nothing queued, the service waits out the full native duration, measured from the
        // last queue, before checking whether the storm arrived.
        if (transitionElapsed < NativeTransitionDuration(environment))
        {
            return true;
        }

        var current = CurrentEnvField?.GetValue(environment) as EnvSetup;
        // If the duration has passed but the current environment is not the storm, the storm is
        // queued again and timing restarts; the force is not written early.
        if (current is null || !string.Equals(current.m_name, target, StringComparison.Ordinal))
        {
            var setup = FindEnvironment(environment, target);
            if (setup is null)
            {
                return false;
            }

            QueueEnvironment(environment, setup);
            transitionElapsed = 0f;
            return true;
        }

        try
        {
            // The force is written first, and then the underlying current environment is reset to
            // the pre-summon weather with no blend pending. After this, the storm is visible only
            // through the force.
            forceWritten = true;
            environment.SetForceEnvironment(target);
            if (environmentBeforeSummon is not null)
            {
                ResetUnderlyingEnvironment(environment, environmentBeforeSummon);
            }

            logger.LogDebug($"Mjolnir completed the transition to '{target}'.");
            // Returns StillHolding rather than true, so a write that did not stick is reported as
            // a lost hold.
            return StillHolding;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Mjolnir could not complete the storm transition: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Restores the recorded forced-environment reference.
    /// </summary>
    internal void Restore()
    {
        // All state is copied to locals and cleared before any game call. A second Restore
        // therefore returns at once, and an exception below cannot leave the service thinking it
        // still forces.
        var forced = forcedEnvironment;
        var previous = previousEnvironment;
        var previousOwner = owner;
        var natural = environmentBeforeSummon;
        var wasWritten = forceWritten;

        forcedEnvironment = null;
        previousEnvironment = null;
        owner = null;
        environmentBeforeSummon = null;
        forceWritten = false;
        transitionElapsed = 0f;

        if (forced is null)
        {
            return;
        }

        try
        {
            var environment = ResolveEnvMan();
            // If EnvMan has been replaced since the override began, that instance is left
            // untouched.
            if (environment == null || !ReferenceEquals(environment, previousOwner))
            {
                return;
            }

            // If the forced value no longer matches what this service left there, another writer
            // owns the weather and is not overwritten. A failed read does not stop the restore.
            var expected = wasWritten ? forced : previous ?? string.Empty;
            if (TryReadForcedEnvironment(environment, out var current) &&
                !string.Equals(current ?? string.Empty, expected, StringComparison.Ordinal))
            {
                logger.LogDebug("Mjolnir's forced environment was already replaced; leaving it alone.");
                return;
            }

            // The transition never finished and nothing was forced, so the only undo is to queue
            // the pre-summon weather back. Without that record or the transition members, nothing
            // is done.
            if (!wasWritten)
            {
                if (natural is not null && GradualTransitionsAvailable)
                {
                    var active = environment.GetCurrentEnvironment();
                    // Measured before queueing. A drying window opens only when the active weather
                    // is wet and the pre-summon weather is dry.
                    var dryingOut = active is not null && active.m_isWet && !natural.m_isWet;
                    QueueEnvironment(environment, natural);
                    if (dryingOut)
                    {
                        selfGeneratedWeatherUntil = Time.time + NativeTransitionDuration(environment);
                    }

                    logger.LogDebug("Mjolnir reversed the unfinished storm transition.");
                }

                return;
            }

            var restoreTo = previous ?? string.Empty;
            // Prefers what EnvMan has queued or holds beneath the force, which may be newer than
            // the pre-summon record.
            var destination = FindUnderlyingDestination(environment) ?? natural;
            var forcedSetup = FindEnvironment(environment, forced);
            // The smooth exit needs an empty prior force, the transition members, both setups, and
            // a destination different from the storm. In every other case the prior value is
            // simply written back.
            if (string.IsNullOrEmpty(restoreTo) &&
                GradualTransitionsAvailable &&
                destination is not null &&
                forcedSetup is not null &&
                !string.Equals(destination.m_name, forced, StringComparison.Ordinal))
            {
                // The storm is made the settled underlying weather before the force is cleared.
                // Removing the force then causes no visible jump, and EnvMan blends from the storm
                // to the destination.
                PrepareExitTransition(environment, forcedSetup, destination);
                environment.SetForceEnvironment(string.Empty);
                // The window lasts one native transition duration and opens only when the
                // destination is dry.
                if (!destination.m_isWet)
                {
                    selfGeneratedWeatherUntil = Time.time + NativeTransitionDuration(environment);
                }

                logger.LogDebug($"Mjolnir began restoring weather toward '{destination.m_name}'.");
            }
            else
            {
                // Immediate fallback: writes the prior value, which is normally empty, so the
                // force is removed at once.
                environment.SetForceEnvironment(restoreTo);
                logger.LogDebug("Mjolnir restored the forced environment.");
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Mjolnir failed to restore the forced environment: {ex}");
            // Last-resort direct write, made only when the storm had been written and the same
            // EnvMan is still current; a second failure is logged and swallowed.
            if (wasWritten && ReferenceEquals(ResolveEnvMan(), previousOwner))
            {
                try
                {
                    previousOwner?.SetForceEnvironment(previous ?? string.Empty);
                }
                catch (Exception inner)
                {
                    logger.LogWarning($"Mjolnir's direct weather restore also failed: {inner}");
                }
            }
        }
    }

    internal void ValidateConfiguredEnvironment(string environmentName)
    {
        // Checks once per validation cycle and waits until an EnvMan exists, because the
        // environment list cannot be read before that; ResetValidation rearms the check.
        if (validated || ResolveEnvMan() == null)
        {
            return;
        }

        validated = true;
        if (!IsEnvironmentAvailable(environmentName))
        {
            logger.LogWarning(
                $"Mjolnir's configured storm environment '{environmentName}' is not one this game knows; Summon the Storm will refuse rather than spend charge. Check [SummonStorm] EnvironmentName.");
        }
    }

    internal void ResetValidation()
    {
        validated = false;
        // Also closes any open drying window.
        selfGeneratedWeatherUntil = 0f;
    }

    /// <summary>
    /// Invokes EnvMan's non-public queue method; if the method is missing, MissingMethodException
    /// reaches the caller's catch block.
    /// </summary>
    private static void QueueEnvironment(EnvMan environment, EnvSetup target)
    {
        (QueueEnvironmentMethod ?? throw new MissingMethodException(typeof(EnvMan).FullName, "QueueEnvironment(EnvSetup)"))
            .Invoke(environment, new object[] { target });
    }

    /// <summary>
    /// Sets the current environment and clears previous, next and the transition timer, so EnvMan
    /// sees settled weather with no blend in progress. Does nothing without the transition members.
    /// </summary>
    private static void ResetUnderlyingEnvironment(EnvMan environment, EnvSetup natural)
    {
        if (!GradualTransitionsAvailable)
        {
            return;
        }

        CurrentEnvField!.SetValue(environment, natural.Clone());
        PreviousEnvField!.SetValue(environment, null);
        NextEnvField!.SetValue(environment, null);
        TransitionTimerField!.SetValue(environment, 0f);
    }

    /// <summary>
    /// Makes the storm the settled current weather and then queues the destination, so EnvMan
    /// blends from storm to destination.
    /// </summary>
    private static void PrepareExitTransition(EnvMan environment, EnvSetup forced, EnvSetup destination)
    {
        ResetUnderlyingEnvironment(environment, forced);
        QueueEnvironment(environment, destination);
    }

    /// <summary>
    /// Returns the queued next environment if there is one, otherwise the current one, in both
    /// cases through Clone; returns null without the transition members.
    /// </summary>
    private static EnvSetup? FindUnderlyingDestination(EnvMan environment)
    {
        if (!GradualTransitionsAvailable)
        {
            return null;
        }

        if (NextEnvField!.GetValue(environment) is EnvSetup next)
        {
            return next.Clone();
        }

        return CurrentEnvField!.GetValue(environment) is EnvSetup current ? current.Clone() : null;
    }

    /// <summary>
    /// Case-insensitive lookup that returns the live list entry; when names repeat, the first match
    /// wins.
    /// </summary>
    private static EnvSetup? FindEnvironment(EnvMan environment, string name)
    {
        if (string.IsNullOrEmpty(name) || environment.m_environments == null)
        {
            return null;
        }

        foreach (var setup in environment.m_environments)
        {
            if (setup is not null && string.Equals(setup.m_name, name, StringComparison.OrdinalIgnoreCase))
            {
                return setup;
            }
        }

        return null;
    }

    /// <summary>
    /// Clamps to a finite, non-negative value: NaN or infinity gives 0, -2 gives 0, and 3 stays 3.
    /// </summary>
    private static float NativeTransitionDuration(EnvMan environment)
    {
        var duration = environment.m_transitionDuration;
        if (float.IsNaN(duration) || float.IsInfinity(duration))
        {
            return 0f;
        }

        return Math.Max(0f, duration);
    }

    private static EnvMan? ResolveEnvMan()
    {
        try
        {
            var environment = EnvMan.instance;
            // Unity's overloaded comparison treats a destroyed EnvMan as null; this turns it into
            // a true null that the later null checks respect.
            return environment != null ? environment : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false when the field is missing or cannot be read, and true with a possibly null or
    /// empty value when the read succeeds.
    /// </summary>
    private bool TryReadForcedEnvironment(EnvMan environment, out string? value)
    {
        value = null;
        var field = ForceEnvField;
        if (field is null)
        {
            return false;
        }

        try
        {
            // A non-string value reads as null.
            value = field.GetValue(environment) as string;
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Mjolnir could not read the forced environment: {ex}");
            return false;
        }
    }
}
