using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace ValheimMjolnir.Gameplay.Services
{
    /// <summary>
    /// The <c>Summon the Storm</c> aftermath: while the blessing is active the
    /// chosen storm environment is pinned by <c>EnvMan.m_forceEnv</c>. That
    /// field is a single global override with no record of who set it, so this
    /// service owns it only for as long as it knows it owns it — and it always
    /// gives it back when it lets go.
    ///
    /// A summon is refused while the force field already holds a non-empty
    /// value. This service remembers the environment it found rather than
    /// assuming the force field was empty.
    /// </summary>
    internal sealed class MjolnirWeatherService
    {
        // Every private member this service needs is reflected once, rather
        // than probed per call.
        private static readonly FieldInfo ForceEnvField = typeof(EnvMan).GetField(
            "m_forceEnv",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Looked up by its exact (EnvSetup) signature, so an overload with other parameters is
        /// never picked. When absent this stays null and QueueEnvironment throws.
        /// </summary>
        private static readonly MethodInfo QueueEnvironmentMethod = typeof(EnvMan).GetMethod(
            "QueueEnvironment",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { typeof(EnvSetup) },
            null);

        private static readonly FieldInfo CurrentEnvField = typeof(EnvMan).GetField(
            "m_currentEnv",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo PreviousEnvField = typeof(EnvMan).GetField(
            "m_prevEnv",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo NextEnvField = typeof(EnvMan).GetField(
            "m_nextEnv",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo TransitionTimerField = typeof(EnvMan).GetField(
            "m_transitionTimer",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private readonly ManualLogSource logger;

        // Null while nothing is forced. Holds what the force field contained
        // before this service wrote to it, so it can be put back when restoring.
        private string forcedEnvironment;
        /// <summary>
        /// Always the empty string after a successful TryForce, because TryForce refuses whenever
        /// the force field already holds a name.
        /// </summary>
        private string previousEnvironment;

        // The environment manager we wrote to, so restore can tell "it is still
        // ours" apart from "the world has moved on without us".
        private EnvMan owner;

        // The natural environment captured before the summon.
        private EnvSetup environmentBeforeSummon;
        /// <summary>
        /// False while the storm is only queued. In that state the force field still holds
        /// previousEnvironment, so the ownership checks compare against that value instead of the
        /// target.
        /// </summary>
        private bool forceWritten;
        /// <summary>
        /// Seconds since the target was last queued. It goes back to zero on every re-queue, so the
        /// full native duration is waited out again.
        /// </summary>
        private float transitionElapsed;
        // Native weather ownership lasts for Valheim's single default transition.
        private float selfGeneratedWeatherUntil;

        private bool validated;

        internal MjolnirWeatherService(ManualLogSource logger)
        {
            this.logger = logger;

            if (ForceEnvField == null)
            {
                logger.LogWarning(
                    "Mjolnir could not find EnvMan.m_forceEnv on this build of Valheim; "
                        + "Summon the Storm will refuse rather than force weather it cannot give back.");
            }

            if (!GradualTransitionsAvailable)
            {
                logger.LogWarning(
                    "Mjolnir could not find Valheim's environment-transition members; "
                        + "Summon the Storm will fall back to immediate weather changes on this game build.");
            }
        }

        /// <summary>Whether this service still owns a forced environment.</summary>
        internal bool IsForcing => forcedEnvironment != null;

        /// <summary>
        /// True for one native transition after Restore sends a wet storm back toward dry weather.
        /// For example, Time.time 100 with a 5s duration gives true until 105. The value 0 is never
        /// ahead of Time.time, so it reads false.
        /// </summary>
        internal bool IsTransitioningOut => UnityEngine.Time.time < selfGeneratedWeatherUntil;

        /// <summary>
        /// True while our environment is still the forced one. It goes false if
        /// something else writes the force field — an admin console, another
        /// mod — and does NOT go back to true because we want it: that would
        /// fight the other writer, and extend the storm past the Charge the player
        /// actually held.
        /// </summary>
        internal bool StillHolding
        {
            get
            {
                if (forcedEnvironment == null)
                {
                    return false;
                }

                EnvMan env = ResolveEnvMan();
                string expected;
                if (env != null
                    && ReferenceEquals(env, owner)
                    && TryReadForcedEnvironment(env, out string actual))
                {
                    // Before the force is written, "ours" means the field still holds what we
                    // found. Afterwards it must hold our target. Null and empty count as the same
                    // value.
                    expected = forceWritten ? forcedEnvironment : previousEnvironment ?? string.Empty;
                    return (actual ?? string.Empty) == expected;
                }

                return false;
            }
        }

        /// <summary>
        /// All five members are required. If any one is missing, the service falls back to writing
        /// the force field directly.
        /// </summary>
        private static bool GradualTransitionsAvailable =>
            QueueEnvironmentMethod != null
            && CurrentEnvField != null
            && PreviousEnvField != null
            && NextEnvField != null
            && TransitionTimerField != null;

        /// <summary>Whether the game knows this environment at all.</summary>
        internal bool IsEnvironmentAvailable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            try
            {
                // A missing EnvMan or environment list means "unknown", not an error.
                List<EnvSetup> environments = ResolveEnvMan()?.m_environments;
                if (environments == null)
                {
                    return false;
                }

                foreach (EnvSetup setup in environments)
                {
                    if (setup != null && string.Equals(setup.m_name, name, StringComparison.OrdinalIgnoreCase))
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
        /// Begins transitioning into the named environment exactly as Valheim's
        /// own weather change does, or forces it immediately when no gradual
        /// transition is possible.
        /// </summary>
        internal bool TryForce(string environmentName)
        {
            // IsForcing refuses a second summon. Overwriting the ownership fields would lose what
            // the first summon has to restore.
            if (string.IsNullOrEmpty(environmentName) || IsForcing || ForceEnvField == null)
            {
                return false;
            }

            try
            {
                EnvMan env = ResolveEnvMan();
                if (env == null)
                {
                    return false;
                }

                // If the field cannot be read, Restore could not verify ownership later, so the
                // summon is refused.
                if (!TryReadForcedEnvironment(env, out string current))
                {
                    return false;
                }
                string previous = current ?? string.Empty;
                if (!string.IsNullOrEmpty(previous))
                {
                    logger.LogInfo(
                        $"Mjolnir will not summon a storm: the forced environment is already '{previous}'.");
                    return false;
                }

                EnvSetup target = FindEnvironment(env, environmentName);
                EnvSetup naturalEnvironment = env.GetCurrentEnvironment();
                if (target == null || naturalEnvironment == null)
                {
                    return false;
                }

                // Ownership is recorded before any write, so the Restore in the catch below can
                // undo a partial summon.
                previousEnvironment = previous;
                owner = env;
                forcedEnvironment = target.m_name;

                // Captured before anything is queued. The tick later reasserts it beneath the
                // forced storm, and it serves as the fallback exit destination.
                environmentBeforeSummon = naturalEnvironment.Clone();
                transitionElapsed = 0f;
                selfGeneratedWeatherUntil = 0f;

                var gradualTransitions = GradualTransitionsAvailable;
                if (gradualTransitions)
                {
                    float transitionDuration = NativeTransitionDuration(env);
                    // A zero duration skips the queue and writes the force at once. NaN, infinite
                    // and negative durations already read as zero here.
                    if (transitionDuration > 0f)
                    {
                        QueueEnvironment(env, target);
                        forceWritten = false;

                        logger.LogDebug(
                            $"Mjolnir began a {transitionDuration:0.0}s transition to '{environmentName}'.");

                        return true;
                    }
                }

                // Set before the call. If the write throws, Restore then expects the target name,
                // finds it absent, and leaves the field alone.
                forceWritten = true;
                env.SetForceEnvironment(target.m_name);

                logger.LogDebug($"Mjolnir forced the environment to '{environmentName}'.");

                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Mjolnir failed to force the environment: {ex}");
                Restore();
                return false;
            }
        }

        internal bool TickTransition(float deltaTime)
        {
            try
            {
                return TickTransitionCore(deltaTime);
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Mjolnir could not advance the storm transition: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns true while the summon still holds and false once it is lost. The force is
        /// committed only after the native transition has run its full length.
        /// </summary>
        private bool TickTransitionCore(float deltaTime)
        {
            if (forcedEnvironment == null)
            {
                return false;
            }

            // Once the forced value is applied, the ordinary ownership check resumes.
            if (forceWritten)
            {
                return StillHolding;
            }

            // Something else wrote the force field, or EnvMan belongs to a world we are no longer in.
            if (!StillHolding)
            {
                return false;
            }

            // NaN and infinite deltas add nothing, and negative deltas are clamped, so the elapsed
            // time never decreases.
            transitionElapsed += float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)
                ? 0f
                : Math.Max(0f, deltaTime);

            EnvMan env = ResolveEnvMan();
            if (env == null)
            {
                return false;
            }

            var targetName = forcedEnvironment;

            // Preserve Valheim's native next-environment path. Replace only our
            // queued target while the official transition is still in flight.
            if (NextEnvField?.GetValue(env) is EnvSetup next)
            {
                // While a native transition is still heading somewhere, nothing is committed. Only
                // a redirect away from our target re-queues it and restarts the wait.
                if (!string.Equals(next.m_name, targetName, StringComparison.Ordinal))
                {
                    EnvSetup replacement = FindEnvironment(env, targetName);
                    if (replacement == null)
                    {
                        return false;
                    }

                    QueueEnvironment(env, replacement);
                    transitionElapsed = 0f;
                }

                return true;
            }

            // Wait for the native transition duration before committing the
            // force field.
            float duration = NativeTransitionDuration(env);
            // For example, with a 5s duration and 0.02s ticks, the commit happens on the tick
            // where the elapsed time reaches 5.
            if (transitionElapsed < duration)
            {
                return true;
            }

            EnvSetup currentSetup = CurrentEnvField?.GetValue(env) as EnvSetup;
            // The wait is over, but the settled weather is not our target, so something redirected
            // it. Re-queue the target and wait again rather than force a jump.
            if (currentSetup?.m_name != targetName)
            {
                // Direct weather writes can abandon the queued destination.
                EnvSetup healed = FindEnvironment(env, targetName);
                if (healed == null)
                {
                    return false;
                }

                QueueEnvironment(env, healed);
                transitionElapsed = 0f;
                return true;
            }

            try
            {
                // Set first so the ownership checks expect the target name from this point on,
                // even if the write throws.
                forceWritten = true;
                env.SetForceEnvironment(targetName);

                // Reassert the natural environment underneath once the forced
                // value is on.
                if (environmentBeforeSummon != null)
                {
                    // FindUnderlyingDestination later reads this state back, so the exit
                    // transition heads toward the pre-summon weather.
                    ResetUnderlyingEnvironment(env, environmentBeforeSummon);
                }

                logger.LogDebug($"Mjolnir completed the transition to '{targetName}'.");
                // Re-checked so that a write that did not land reports the summon as lost.
                return StillHolding;
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    $"Mjolnir could not complete the storm transition: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Puts the force field back the way the world had it. Safe to call when
        /// we do not own it, and safe to call twice.
        /// </summary>
        internal void Restore()
        {
            // Everything is snapshotted and cleared before any game call. A second call then finds
            // released null and returns, and a throw cannot cause a second restore.
            string released = forcedEnvironment;
            string restoredEnvironment = previousEnvironment;
            EnvMan releasedOwner = owner;
            EnvSetup environmentBeforeSummon = this.environmentBeforeSummon;
            bool forceWasWritten = forceWritten;

            // Relinquish ownership immediately.
            forcedEnvironment = null;
            previousEnvironment = null;
            owner = null;
            this.environmentBeforeSummon = null;
            forceWritten = false;
            transitionElapsed = 0f;

            if (released == null)
            {
                return;
            }

            try
            {
                EnvMan env = ResolveEnvMan();

                // If the world ended while the blessing was running, dont
                // write into a new one to "undo" it.
                if (env == null || !ReferenceEquals(env, releasedOwner))
                {
                    return;
                }

                // Same expected-value rule as StillHolding.
                string expected = forceWasWritten ? released : restoredEnvironment ?? string.Empty;

                // An unreadable field is not treated as replaced, so the restore still proceeds.
                if (TryReadForcedEnvironment(env, out string current)
                    && (current ?? string.Empty) != expected
                )
                {
                    logger.LogDebug(
                        $"Mjolnir's forced environment was already replaced; leaving it alone."
                    );
                    return;
                }

                // The force field was never written, so only the queued transition is reversed.
                // Nothing writes the force field on this path.
                if (!forceWasWritten)
                {
                    if (environmentBeforeSummon != null && GradualTransitionsAvailable)
                    {
                        // A wet storm heading back to dry weather opens the IsTransitioningOut
                        // window for one native transition.
                        bool wasDryingWeather =
                            env.GetCurrentEnvironment()?.m_isWet == true
                            && environmentBeforeSummon.m_isWet != true;
                        QueueEnvironment(env, environmentBeforeSummon);
                        if (wasDryingWeather)
                        {
                            selfGeneratedWeatherUntil =
                                UnityEngine.Time.time + NativeTransitionDuration(env);
                        }
                        logger.LogDebug("Mjolnir reversed the unfinished storm transition.");
                    }
                    return;
                }

                // Empty whenever TryForce succeeded, since it refuses a non-empty previous value.
                string consoleValue = restoredEnvironment ?? string.Empty;

                // Clearing the forced name alone would snap the weather. Instead
                // reverse through the native path: reset the underlying state to
                // the storm, queue the destination, then clear the forced value.
                EnvSetup restoredFromSetup = FindUnderlyingDestination(env)
                    ?? environmentBeforeSummon;
                // The graceful exit needs the gradual members, both setups, and a destination
                // other than the storm itself. Otherwise the stored value is written back
                // directly.
                EnvSetup forcedSetup = FindEnvironment(env, released);
                if (
                    string.IsNullOrEmpty(consoleValue)
                    && GradualTransitionsAvailable
                    && restoredFromSetup != null
                    && forcedSetup != null
                    && !string.Equals(
                        restoredFromSetup.m_name,
                        released,
                        StringComparison.Ordinal)
                )
                {
                    PrepareExitTransition(env, forcedSetup, restoredFromSetup);
                    // Cleared only after the reset and queue. The native fields already show the
                    // storm, so the change proceeds as an ordinary transition.
                    env.SetForceEnvironment(string.Empty);

                    // A dry destination is marked as self-generated weather for
                    // the length of the natural transition.
                    if (!restoredFromSetup.m_isWet)
                    {
                        selfGeneratedWeatherUntil =
                            UnityEngine.Time.time + NativeTransitionDuration(env);
                    }

                    logger.LogDebug(
                        $"Mjolnir began restoring weather toward '{restoredFromSetup.m_name}'.");
                }
                else
                {
                    env.SetForceEnvironment(consoleValue);
                    logger.LogDebug("Mjolnir restored the forced environment.");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Mjolnir failed to restore the forced environment: {ex}");

                // Last-resort direct restoration. Silence here would leave a
                // summoner quietly breaking their own world's weather.
                if (forceWasWritten && ReferenceEquals(ResolveEnvMan(), releasedOwner))
                {
                    try
                    {
                        // Only attempted if we had written the force and the same manager is still
                        // live. This write is immediate, with no transition.
                        releasedOwner?.SetForceEnvironment(restoredEnvironment ?? string.Empty);
                    }
                    catch (Exception inner)
                    {
                        logger.LogWarning(
                            $"Mjolnir's direct weather restore also failed: {inner}");
                    }
                }
            }
        }

        /// <summary>
        /// Every caller checks GradualTransitionsAvailable first. If the method is missing, the
        /// MissingMethodException lands in the callers' catch blocks.
        /// </summary>
        private static void QueueEnvironment(EnvMan environment, EnvSetup target)
        {
            (QueueEnvironmentMethod ?? throw new MissingMethodException(
                typeof(EnvMan).FullName,
                "QueueEnvironment(EnvSetup)")).Invoke(environment, new object[] { target });
        }

        private static void ResetUnderlyingEnvironment(EnvMan environment, EnvSetup natural)
        {
            if (!GradualTransitionsAvailable)
            {
                return;
            }

            // Make a clone of the given environment the settled current one,
            // with no transition in progress.
            CurrentEnvField.SetValue(environment, natural.Clone());
            // Clearing prev and next and zeroing the timer leaves no transition in flight, so the
            // next queue starts from this settled state.
            PreviousEnvField.SetValue(environment, null);
            NextEnvField.SetValue(environment, null);
            TransitionTimerField.SetValue(environment, 0f);
        }

        private static void PrepareExitTransition(
            EnvMan environment,
            EnvSetup forced,
            EnvSetup destination)
        {
            // Apply this while the force field still reports the forced value,
            // so the native fields agree with the environment being shown.
            ResetUnderlyingEnvironment(environment, forced);
            QueueEnvironment(environment, destination);
        }

        private static EnvSetup FindUnderlyingDestination(EnvMan environment)
        {
            if (!GradualTransitionsAvailable)
            {
                return null;
            }

            // The pending destination is preferred over the current one because it is where the
            // underlying weather is heading.
            return
                (NextEnvField.GetValue(environment) as EnvSetup)?.Clone()
                ?? (CurrentEnvField.GetValue(environment) as EnvSetup)?.Clone();
        }

        /// <summary>
        /// Case-insensitive, and the first match wins. Returns null for an empty name or a missing
        /// list.
        /// </summary>
        private static EnvSetup FindEnvironment(EnvMan environment, string name)
        {
            if (string.IsNullOrEmpty(name) || environment.m_environments == null)
            {
                return null;
            }

            foreach (EnvSetup setup in environment.m_environments)
            {
                if (setup != null && string.Equals(setup.m_name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return setup;
                }
            }

            return null;
        }

        private static float NativeTransitionDuration(EnvMan environment)
        {
            float duration = environment.m_transitionDuration;
            // A NaN, infinite or negative duration becomes 0, meaning immediate. For example, -3
            // becomes 0.
            return float.IsNaN(duration) || float.IsInfinity(duration)
                ? 0f
                : Math.Max(0f, duration);
        }

        /// <summary>
        /// A configuration typo must be a refusal, not a summon that ate its own
        /// Charge and did nothing. Run once against a live world, then left quiet.
        /// </summary>
        internal void ValidateConfiguredEnvironment(string environmentName)
        {
            if (validated)
            {
                return;
            }

            // With no world loaded, validated stays false, so the next call tries again.
            if (ResolveEnvMan() == null)
            {
                return;
            }

            validated = true;

            if (!IsEnvironmentAvailable(environmentName))
            {
                logger.LogWarning(
                    $"Mjolnir's configured storm environment '{environmentName}' is not one this game knows; "
                        + "Summon the Storm will refuse rather than spend charge. Check [SummonStorm] EnvironmentName.");
            }
        }

        /// <summary>A new world gets a fresh validation.</summary>
        internal void ResetValidation()
        {
            validated = false;

            // A new world has a new weather state; do not carry the
            // self-generated weather window across the reload.
            selfGeneratedWeatherUntil = 0f;
        }

        /// <summary>Short, for the Config Manager view.</summary>
        internal string DescribeForcedEnvironment()
        {
            if (ForceEnvField == null)
            {
                return "unsupported on this game build";
            }

            if (forcedEnvironment == null)
            {
                return "none";
            }

            // Written and held shows the name alone. Lost shows "(overridden)". Still queued and
            // held shows "(transitioning in)".
            return forceWritten || !StillHolding
                ? StillHolding
                    ? forcedEnvironment
                    : forcedEnvironment + " (overridden)"
                : forcedEnvironment + " (transitioning in)";
        }

        private static EnvMan ResolveEnvMan()
        {
            try
            {
                EnvMan env = EnvMan.instance;
                // The second test uses Unity's bool conversion, which rejects a destroyed manager
                // whose C# reference is still non-null.
                return env != null && env ? env : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool TryReadForcedEnvironment(EnvMan environment, out string value)
        {
            value = null;

            FieldInfo field = ForceEnvField;
            if (field == null)
            {
                return false;
            }

            try
            {
                // A value that is not a string reads as null, which callers treat as empty.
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
}
