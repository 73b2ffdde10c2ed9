/*
 * Pairs a hammer state with an ability state as one immutable value, compared part by part, which
 * the aggregate state machine takes as input and returns as its target.
 */
using System;

namespace ValheimMjolnir.Core.State;

public readonly struct MjolnirAggregateState : IEquatable<MjolnirAggregateState>
{
    public MjolnirAggregateState(MjolnirHammerState hammer, MjolnirAbilityState ability)
    {
        Hammer = hammer;
        Ability = ability;
    }

    public MjolnirHammerState Hammer { get; }
    public MjolnirAbilityState Ability { get; }

    /// <summary>
    /// Stored with Idle is a pairing IsValid accepts, since Idle allows every defined hammer state.
    /// </summary>
    public static MjolnirAggregateState Initial =>
        new(MjolnirHammerState.Stored, MjolnirAbilityState.Idle);

    public bool Equals(MjolnirAggregateState other) =>
        Hammer == other.Hammer && Ability == other.Ability;

    public override bool Equals(object? obj) =>
        obj is MjolnirAggregateState state && Equals(state);

    /// <summary>
    /// Unchecked multiply-then-XOR mixes both enums, so underlying values 2 and 1 give 2 * 397 ^ 1
    /// = 795.
    /// </summary>
    public override int GetHashCode() =>
        unchecked((int)Hammer * 397) ^ (int)Ability;

    public override string ToString() =>
        string.Format("{0}/{1}", Hammer, Ability);

    public static bool operator ==(MjolnirAggregateState left, MjolnirAggregateState right) => left.Equals(right);
    public static bool operator !=(MjolnirAggregateState left, MjolnirAggregateState right) => !left.Equals(right);
}
