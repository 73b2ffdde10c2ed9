/*
 * Keeps conductors in a dictionary keyed by a caller-supplied ID, each holding delegates for its
 * position and liveness rather than a stored position. CollectNear walks every entry, checks
 * liveness and then reads the position, and adds those within reach as LightningConductor values,
 * optionally recording each position delegate by ID. Entries that report dead or throw are
 * gathered during the loop and removed afterwards, because the dictionary cannot change while it
 * is being enumerated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Services;

/// <summary>
/// Tracks lightning conductors with lightweight IDs and position delegates.
/// Entries whose liveness check fails are removed on the next query.
/// </summary>
internal sealed class MjolnirConductorRegistry
{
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

    private readonly Dictionary<int, Entry> entries = new();

    internal int Count => entries.Count;

    internal void Register(int id, LightningConductorKind kind,
        Func<Vector3> position, Func<bool> isAlive)
    {
        // A registration missing either delegate is ignored; registering an existing ID replaces
        // the previous entry.
        if (position == null || isAlive == null) return;
        entries[id] = new Entry(kind, position, isAlive);
    }

    internal void Unregister(int id) => entries.Remove(id);
    internal void Clear() => entries.Clear();

    /// <summary>
    /// Adds live, in-reach conductors to <paramref name="destination"/>.
    /// </summary>
    internal void CollectNear(Vector3 origin, float reach, List<LightningConductor> destination,
        Dictionary<int, Func<Vector3>> positionsById = null)
    {
        if (destination == null || entries.Count == 0) return;

        // Squared comparison avoids a square root, e.g. reach 10 gives 100. A conductor at offset
        // (6,8,0) has squared distance 100 and is included, because only strictly greater values
        // are skipped.
        float maximumDistanceSqr = reach * reach;
        List<int> stale = null;
        foreach (KeyValuePair<int, Entry> row in entries)
        {
            Entry entry = row.Value;
            bool alive;
            Vector3 position;
            try
            {
                alive = entry.IsAlive();
                // Position is read only for live entries; a throw from either delegate marks the
                // entry stale.
                position = alive ? entry.Position() : Vector3.zero;
            }
            catch
            {
                alive = false;
                position = Vector3.zero;
            }

            if (!alive)
            {
                (stale ??= new List<int>()).Add(row.Key);
                continue;
            }
            if (Vector3.SqrMagnitude(position - origin) > maximumDistanceSqr) continue;

            ConductorPoint point = new(position.x, position.y, position.z);
            destination.Add(new LightningConductor(row.Key, entry.Kind, ref point));
            // The delegate itself is stored, so callers can read the conductor's live position
            // later.
            if (positionsById != null) positionsById[row.Key] = entry.Position;
        }

        if (stale == null) return;
        foreach (int id in stale) entries.Remove(id);
    }
}
