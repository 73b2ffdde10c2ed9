/*
 * Keeps a fixed table from each single-valued state to the states it may move to next, and answers
 * transition questions against that table. CanTransition and Evaluate look up the source row and
 * search it for the target, while AllowedFrom returns the row itself; a source with no row allows
 * nothing. Unlike the aggregate machine, no command is involved, because the caller names the
 * target directly and gets a TransitionDecision back.
 */
using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.State;

public static class MjolnirStateMachine
{
    /// <summary>
    /// Built once when the class is initialised, and the shown methods never change it. No row
    /// lists its own key, so staying in the same state counts as a refused transition. Every row
    /// except Unavailable's includes Unavailable, and Unavailable itself leads only to Stored,
    /// Dropped or Equipped. Edges run one way unless listed both ways: Held to Charging and
    /// Charging to Held are both present, but Recalling leads only to Returning or Unavailable.
    /// </summary>
    private static readonly IReadOnlyDictionary<MjolnirState, MjolnirState[]> Transitions =
        new Dictionary<MjolnirState, MjolnirState[]>
        {
            [MjolnirState.Stored] = States(MjolnirState.Equipped, MjolnirState.LightningSummoned, MjolnirState.Unavailable),
            [MjolnirState.Equipped] = States(MjolnirState.Held, MjolnirState.Stored, MjolnirState.Unavailable),
            [MjolnirState.Held] = States(
                MjolnirState.Charging,
                MjolnirState.MeleeAttack,
                MjolnirState.ThrownOutbound,
                MjolnirState.FlightActive,
                MjolnirState.Equipped,
                MjolnirState.Stored,
                MjolnirState.Unavailable),
            [MjolnirState.Charging] = States(
                MjolnirState.Held,
                MjolnirState.MeleeAttack,
                MjolnirState.ThrownOutbound,
                MjolnirState.Unavailable),
            [MjolnirState.MeleeAttack] = States(MjolnirState.Held, MjolnirState.Unavailable),
            [MjolnirState.ThrownOutbound] = States(
                MjolnirState.Embedded,
                MjolnirState.EmbeddedInEnemy,
                MjolnirState.Planted,
                MjolnirState.Dropped,
                MjolnirState.Orbiting,
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.CrosshairControlled,
                MjolnirState.Unavailable),
            [MjolnirState.Embedded] = States(
                MjolnirState.Planted,
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.Dropped,
                MjolnirState.LightningSummoned,
                MjolnirState.CrosshairControlled,
                MjolnirState.Unavailable),
            [MjolnirState.EmbeddedInEnemy] = States(
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.Dropped,
                MjolnirState.Unavailable),
            [MjolnirState.Dropped] = States(
                MjolnirState.Stored,
                MjolnirState.Equipped,
                MjolnirState.Planted,
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.LightningSummoned,
                MjolnirState.CrosshairControlled,
                MjolnirState.Unavailable),
            [MjolnirState.Orbiting] = States(
                MjolnirState.ThrownOutbound,
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.Dropped,
                MjolnirState.Unavailable),
            [MjolnirState.Planted] = States(
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.Dropped,
                MjolnirState.Unavailable),
            [MjolnirState.Recalling] = States(MjolnirState.Returning, MjolnirState.Unavailable),
            [MjolnirState.Returning] = States(
                MjolnirState.Caught,
                MjolnirState.Orbiting,
                MjolnirState.ThrownOutbound,
                MjolnirState.Embedded,
                MjolnirState.Dropped,
                MjolnirState.Unavailable),
            [MjolnirState.Caught] = States(MjolnirState.Held, MjolnirState.Unavailable),
            [MjolnirState.LightningSummoned] = States(MjolnirState.Returning, MjolnirState.Caught, MjolnirState.Unavailable),
            [MjolnirState.FlightActive] = States(MjolnirState.GroundSlam, MjolnirState.Held, MjolnirState.Unavailable),
            [MjolnirState.GroundSlam] = States(MjolnirState.Held, MjolnirState.Unavailable),
            [MjolnirState.CrosshairControlled] = States(
                MjolnirState.Levitating,
                MjolnirState.ThrownOutbound,
                MjolnirState.Recalling,
                MjolnirState.Dropped,
                MjolnirState.Unavailable),
            [MjolnirState.Levitating] = States(
                MjolnirState.Planted,
                MjolnirState.CrosshairControlled,
                MjolnirState.ThrownOutbound,
                MjolnirState.Recalling,
                MjolnirState.Returning,
                MjolnirState.Dropped,
                MjolnirState.Unavailable),
            [MjolnirState.Unavailable] = States(MjolnirState.Stored, MjolnirState.Dropped, MjolnirState.Equipped)
        };

    /// <summary>
    /// Array.IndexOf does a linear search over rows of at most nine entries. Stored to Equipped
    /// returns true, while Stored to Held returns false because Held is not in Stored's row.
    /// </summary>
    public static bool CanTransition(MjolnirState source, MjolnirState target)
    {
        return Transitions.TryGetValue(source, out var allowed)
            && Array.IndexOf(allowed, target) >= 0;
    }

    /// <summary>
    /// Returns the stored row array itself, in the order it was written, or an empty array for a
    /// source with no row.
    /// </summary>
    public static IReadOnlyList<MjolnirState> AllowedFrom(MjolnirState source)
    {
        return Transitions.TryGetValue(source, out var allowed)
            ? allowed
            : Array.Empty<MjolnirState>();
    }

    /// <summary>
    /// A missing edge and a source absent from the table are both rejected, and Failure does not
    /// tell the two apart.
    /// </summary>
    public static TransitionDecision Evaluate(MjolnirState source, MjolnirState target)
    {
        if (!CanTransition(source, target))
        {
            return TransitionDecision.Reject(source, target);
        }

        return TransitionDecision.Accept(source, target);
    }

    /// <summary>
    /// Only returns its params array, so each row can be written as a call.
    /// </summary>
    private static MjolnirState[] States(params MjolnirState[] states)
    {
        return states;
    }
}

/// <summary>
/// Unlike MjolnirCommandDecision, Reject here keeps the requested target, so Target on a refused
/// decision names the state that was denied rather than repeating the source.
/// </summary>
public sealed class TransitionDecision
{
    private TransitionDecision(
        bool accepted,
        MjolnirState source,
        MjolnirState target,
        TransitionFailure failure)
    {
        Accepted = accepted;
        Source = source;
        Target = target;
        Failure = failure;
    }

    public bool Accepted { get; }
    public MjolnirState Source { get; }
    public MjolnirState Target { get; }
    public TransitionFailure Failure { get; }

    public static TransitionDecision Accept(MjolnirState source, MjolnirState target)
    {
        return new TransitionDecision(true, source, target, TransitionFailure.None);
    }

    public static TransitionDecision Reject(MjolnirState source, MjolnirState target)
    {
        return new TransitionDecision(false, source, target, TransitionFailure.InvalidTransition);
    }
}
