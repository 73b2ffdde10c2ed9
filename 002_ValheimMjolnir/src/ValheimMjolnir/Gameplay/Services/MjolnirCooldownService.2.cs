/*
 * Stores, per ability ID, the Time.time at which it becomes ready and the effective duration it
 * was started with. Start scales the duration by the empowerment cooldown multiplier when an
 * empowerment service is set; ClearAll drops both tables.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Services;

/// <summary>
/// Transient ability cooldowns, kept in memory only.
/// </summary>
internal sealed class MjolnirCooldownService
{
    private readonly Dictionary<string, float> readyAt = new();
    private readonly Dictionary<string, float> startedFor = new();

    internal MjolnirEmpowermentService Empowerment { get; set; }

    internal bool IsReady(string abilityId)
    {
        // Null, empty and never-started IDs all count as ready.
        return string.IsNullOrEmpty(abilityId) || !readyAt.TryGetValue(abilityId, out float ready)
            || Time.time >= ready;
    }

    internal void Start(string abilityId, float duration)
    {
        if (string.IsNullOrEmpty(abilityId) || duration <= 0f) return;
        float effective = duration * (Empowerment?.Cooldown ?? 1f);
        float candidate = Time.time + effective;
        // A shorter new cooldown never replaces a longer one still running, e.g. 10 s left and
        // Start with 4 keeps the 10 s.
        if (readyAt.TryGetValue(abilityId, out float existing) && existing > candidate) return;
        readyAt[abilityId] = candidate;
        startedFor[abilityId] = effective;
    }

    internal float GetDuration(string abilityId)
    {
        if (IsReady(abilityId)) return 0f;
        // Returns the scaled duration the cooldown started with, so together with GetRemaining a
        // caller can compute progress.
        return startedFor.TryGetValue(abilityId, out float duration) ? duration : 0f;
    }
    internal float GetRemaining(string abilityId)
    {
        if (string.IsNullOrEmpty(abilityId) || !readyAt.TryGetValue(abilityId, out float ready)) return 0f;
        return Mathf.Max(0f, ready - Time.time);
    }

    internal void ClearAll()
    {
        readyAt.Clear();
        startedFor.Clear();
    }
}
