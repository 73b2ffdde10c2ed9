/*
 * An immutable value captured from the registry, holding a hammer's id, position, speed, state,
 * item token and drop. IsReturning groups the Returning, Recalling and Caught states, so a world
 * drop that is being summoned counts as returning.
 */
using UnityEngine;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// A stable view of a registered Mjölnir taken from the registry. The hammer's identity and
/// its item token are kept alongside the drop, so later changes to the live registry or to the
/// item do not alter what the snapshot describes.
/// </summary>
internal readonly struct MjolnirWorldSnapshot
{
    internal MjolnirWorldSnapshot(string hammerId, Vector3 position, float speed, MjolnirState state, ItemDrop.ItemData token, ItemDrop drop)
    {
        HammerId = hammerId;
        Position = position;
        Speed = speed;
        State = state;
        Token = token;
        Drop = drop;
    }

    internal string HammerId { get; }
    internal Vector3 Position { get; }
    internal float Speed { get; }
    internal MjolnirState State { get; }
    internal ItemDrop.ItemData Token { get; }
    internal ItemDrop Drop { get; }
    /// <summary>
    /// Every other state, including World and Invalid, reports false.
    /// </summary>
    internal bool IsReturning => State is MjolnirState.Returning or MjolnirState.Recalling or MjolnirState.Caught;
}
