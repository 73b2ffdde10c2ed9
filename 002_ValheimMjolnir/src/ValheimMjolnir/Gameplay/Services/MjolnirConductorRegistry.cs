/*
 * Keeps conductors in a dictionary keyed by id, each with its kind and delegates for position and
 * liveness. Registering an existing id replaces that entry. CollectNear walks every entry, treats
 * a delegate that throws as dead, and removes dead ids after the loop. It appends only live
 * conductors within range, using the position read during that walk.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Services;

/// <summary>
/// Read-side view of lightning conductors: each registered entry exposes its id, kind, a live
/// world-position getter, and a liveness check, so the conductors near a point can be gathered
/// without retaining Unity objects. A conductor that is no longer alive is pruned on the next
/// gather.
/// </summary>
internal sealed class MjolnirConductorRegistry
{
    private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

    internal int Count => entries.Count;

    internal void Register(int id, LightningConductorKind kind, Func<Vector3> position, Func<bool> isAlive)
    {
        // Null delegates are ignored, which leaves any earlier entry with this id in place.
        if (position is null || isAlive is null) { return; }
        entries[id] = new Entry(kind, position, isAlive);
    }

    internal void Unregister(int id)
    {
        entries.Remove(id);
    }

    internal void Clear()
    {
        entries.Clear();
    }

    /// <summary>
    /// Appends every live conductor within <paramref name="reach"/> of
    /// <paramref name="origin"/> to <paramref name="destination"/>, and fills
    /// <paramref name="positionsById"/> with each candidate's live position getter so
    /// the ids resolve back to coordinates. Entries whose conductor is no longer alive
    /// are pruned in the same pass.
    /// </summary>
    internal void CollectNear(Vector3 origin, float reach, List<LightningConductor> destination,
        Dictionary<int, Func<Vector3>>? positionsById = null)
    {
        if (destination is null || entries.Count == 0) { return; }
        // Comparing squared distances avoids a square root. With reach 5, a conductor exactly 5
        // away is kept, because only strictly greater distances are skipped.
        float squaredReach = reach * reach;
        List<int>? stale = null;
        foreach (KeyValuePair<int, Entry> pair in entries)
        {
            Entry entry = pair.Value;
            bool alive;
            Vector3 position;
            try
            {
                alive = entry.IsAlive();
                // Position is only read for a live entry; a dead one is never asked for it.
                position = alive ? entry.Position() : Vector3.zero;
            }
            catch
            {
                alive = false;
                position = Vector3.zero;
            }
            // Dead ids are gathered and removed after the loop because a Dictionary cannot be
            // modified while it is being enumerated.
            if (!alive)
            {
                (stale ??= new List<int>()).Add(pair.Key);
                continue;
            }
            if (Vector3.SqrMagnitude(position - origin) > squaredReach) { continue; }
            destination.Add(new LightningConductor(pair.Key, entry.Kind, new ConductorPoint(position.x, position.y, position.z)));
            // Dictionary.Add throws on an id already in the caller's map, so the map must not
            // already hold ids this pass will add.
            positionsById?.Add(pair.Key, entry.Position);
        }
        if (stale is not null)
        {
            foreach (int id in stale) { entries.Remove(id); }
        }
    }

    private readonly struct Entry
    {
        internal Entry(LightningConductorKind kind, Func<Vector3> position, Func<bool> isAlive)
        {
            Kind = kind;
            Position = position;
            IsAlive = isAlive;
        }

        internal LightningConductorKind Kind { get; }
        internal Func<Vector3> Position { get; }
        internal Func<bool> IsAlive { get; }
    }
}
