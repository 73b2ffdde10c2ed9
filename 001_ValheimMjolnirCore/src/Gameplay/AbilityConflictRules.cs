/*
 * Decides whether a requested ability id may start, given the wielder's current ability state and
 * where the hammer is. CanStart matches the id against a fixed table. Each case joins one
 * condition on the active state with one condition on the hammer state, and an unknown id is
 * refused. HasRule reuses CanStart by probing a few state pairs. The two hammer-location helpers
 * group states so that several cases can share one test.
 */
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Gameplay
{
    public static class AbilityConflictRules
    {
        public static bool CanStart(
            string requestedAbility,
            MjolnirAbilityState activeState,
            MjolnirHammerState hammerState)
        {
            // Ids are compared case-sensitively as whole strings. A null id matches no case, falls
            // to the default branch and is refused.
            switch (requestedAbility)
            {
                case "mjolnir.throw":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                case "mjolnir.guard":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                case "mjolnir.lightning":
                    return activeState == MjolnirAbilityState.Idle
                        && IsLightningReachable(hammerState);
                case "mjolnir.flight":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                // Lightning step and momentum slam are the only abilities accepted both from Idle
                // and mid-flight; every other case requires exactly one active state.
                case "mjolnir.lightningstep":
                    return (activeState == MjolnirAbilityState.Idle
                        || activeState == MjolnirAbilityState.Flight)
                        && hammerState == MjolnirHammerState.Held;
                // Ground slam, and the three cases below it, can begin only while Flight is
                // already active, never from Idle.
                case "mjolnir.groundslam":
                    return activeState == MjolnirAbilityState.Flight
                        && hammerState == MjolnirHammerState.Held;
                case "mjolnir.momentumslam":
                    return (activeState == MjolnirAbilityState.Idle
                        || activeState == MjolnirAbilityState.Flight)
                        && hammerState == MjolnirHammerState.Held;
                case "mjolnir.heavenfall":
                case "mjolnir.flightcharge":
                case "mjolnir.thunderspear":
                    return activeState == MjolnirAbilityState.Flight
                        && hammerState == MjolnirHammerState.Held;
                // Crosshair control, like chain lightning further down, needs the hammer out in
                // the world, so a Held, Stored or Unavailable hammer is refused.
                case "mjolnir.crosshaircontrol":
                    return activeState == MjolnirAbilityState.Idle
                        && IsHammerInWorld(hammerState);
                // Summon is the only case that accepts a Stored or Unavailable hammer; it refuses
                // a hammer in hand or in flight.
                case "mjolnir.summon":
                    return activeState == MjolnirAbilityState.Idle
                        && (hammerState == MjolnirHammerState.Stored
                            || hammerState == MjolnirHammerState.Dropped
                            || hammerState == MjolnirHammerState.Unavailable);
                case "mjolnir.stormline":
                case "mjolnir.assistedleap":
                case "mjolnir.thunderclap":
                case "mjolnir.lightningpillar":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                case "mjolnir.overheadslam":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                // These three accept the hammer in hand or in five listed world states. Returning,
                // Levitating, Planted, Orbiting and CrosshairControlled are not among them.
                case "mjolnir.cyclone":
                case "mjolnir.assault":
                case "mjolnir.multianglebarrage":
                    return activeState == MjolnirAbilityState.Idle
                        && (hammerState == MjolnirHammerState.Held
                            || hammerState == MjolnirHammerState.Outbound
                            || hammerState == MjolnirHammerState.Embedded
                            || hammerState == MjolnirHammerState.Dropped
                            || hammerState == MjolnirHammerState.EmbeddedInEnemy);
                // Orbiting hammer is accepted only while the hammer is on its way back.
                case "mjolnir.orbitinghammer":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Returning;
                case "mjolnir.chainlightning":
                    return activeState == MjolnirAbilityState.Idle
                        && IsHammerInWorld(hammerState);
                // The lightning rod needs the hammer resting, lodged or levitating; a Held hammer
                // is refused.
                case "mjolnir.groundedlightningrod":
                    return activeState == MjolnirAbilityState.Idle
                        && (hammerState == MjolnirHammerState.Embedded
                            || hammerState == MjolnirHammerState.Dropped
                            || hammerState == MjolnirHammerState.EmbeddedInEnemy
                            || hammerState == MjolnirHammerState.Levitating);
                case "mjolnir.godofthunder":
                case "mjolnir.summonstorm":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                case "mjolnir.godblast":
                    return activeState == MjolnirAbilityState.Idle
                        && hammerState == MjolnirHammerState.Held;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Probes only these seven state pairs. An id is reported as having a rule only if at least
        /// one of these pairs permits it.
        /// </summary>
        public static bool HasRule(string abilityId)
        {
            // A null id returns false before any probe. Example: "mjolnir.summon" fails the first
            // three pairs and succeeds on Idle with Stored; an unknown id fails all seven.
            return abilityId != null
                && (CanStart(abilityId, MjolnirAbilityState.Idle, MjolnirHammerState.Held)
                    || CanStart(abilityId, MjolnirAbilityState.Idle, MjolnirHammerState.Outbound)
                    || CanStart(abilityId, MjolnirAbilityState.Idle, MjolnirHammerState.Returning)
                    || CanStart(abilityId, MjolnirAbilityState.Idle, MjolnirHammerState.Stored)
                    || CanStart(abilityId, MjolnirAbilityState.Idle, MjolnirHammerState.Unavailable)
                    || CanStart(abilityId, MjolnirAbilityState.Idle, MjolnirHammerState.Embedded)
                    || CanStart(abilityId, MjolnirAbilityState.Flight, MjolnirHammerState.Held));
        }

        /// <summary>
        /// Nine states count as the hammer being away from the wielder; Held, Stored and
        /// Unavailable return false.
        /// </summary>
        public static bool IsHammerInWorld(MjolnirHammerState hammerState)
        {
            return hammerState == MjolnirHammerState.Outbound ||
                hammerState == MjolnirHammerState.Embedded ||
                hammerState == MjolnirHammerState.Dropped ||
                hammerState == MjolnirHammerState.Returning ||
                hammerState == MjolnirHammerState.CrosshairControlled ||
                hammerState == MjolnirHammerState.Levitating ||
                hammerState == MjolnirHammerState.Planted ||
                hammerState == MjolnirHammerState.Orbiting ||
                hammerState == MjolnirHammerState.EmbeddedInEnemy;
        }

        /// <summary>
        /// Adds Held to IsHammerInWorld, so the lightning case still refuses Stored and
        /// Unavailable.
        /// </summary>
        public static bool IsLightningReachable(MjolnirHammerState hammerState)
        {
            return hammerState == MjolnirHammerState.Held || IsHammerInWorld(hammerState);
        }
    }
}
