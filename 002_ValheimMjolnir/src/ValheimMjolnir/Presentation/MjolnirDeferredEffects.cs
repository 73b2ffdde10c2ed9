/*
 * Queues native effect spawns and creates all of them in the next LateUpdate through
 * MjolnirEffects.CreateVanillaEffectNow, using a single hidden scheduler object that survives
 * scene loads. Enqueue creates the scheduler on first use. Clear empties the queue without
 * destroying the scheduler.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirDeferredEffects : MonoBehaviour
{
    /// <summary>
    /// Limits how many spawns can wait at once. Past this limit new requests are dropped.
    /// </summary>
    private const int MaximumPending = 256;

    private static MjolnirDeferredEffects? current;
    /// <summary>
    /// Ensures the overflow warning is logged once per process, even if the queue later drains and
    /// fills again.
    /// </summary>
    private static bool saturationWarned;

    private readonly struct PendingEffect(
        string prefabName,
        Vector3 position,
        Quaternion rotation,
        float cleanupMinimumSeconds,
        float cleanupMaximumSeconds,
        MjolnirNativeEffectProfile profile)
    {
        internal string PrefabName { get; } = prefabName;

        internal Vector3 Position { get; } = position;

        internal Quaternion Rotation { get; } = rotation;

        internal float CleanupMinimumSeconds { get; } = cleanupMinimumSeconds;

        internal float CleanupMaximumSeconds { get; } = cleanupMaximumSeconds;

        internal MjolnirNativeEffectProfile Profile { get; } = profile;
    }

    private readonly Queue<PendingEffect> pending = new();

    internal static void Enqueue(
        string prefabName,
        Vector3 position,
        Quaternion rotation,
        float cleanupMinimumSeconds,
        float cleanupMaximumSeconds,
        MjolnirNativeEffectProfile profile)
    {
        MjolnirDeferredEffects? scheduler = Ensure();
        if (scheduler == null)
        {
            return;
        }

        if (scheduler.pending.Count >= MaximumPending)
        {
            if (!saturationWarned)
            {
                saturationWarned = true;
                Debug.LogWarning(
                    $"Mjolnir deferred effect queue exceeded {MaximumPending} entries; dropping the excess.");
            }

            return;
        }

        scheduler.pending.Enqueue(new PendingEffect(
            prefabName,
            position,
            rotation,
            cleanupMinimumSeconds,
            cleanupMaximumSeconds,
            profile));
    }

    internal static void Clear()
    {
        current?.pending.Clear();
    }

    private static MjolnirDeferredEffects? Ensure()
    {
        if (current != null)
        {
            return current;
        }

        // The scheduler is hidden from the hierarchy and never saved, and DontDestroyOnLoad keeps
        // queued spawns across scene changes.
        GameObject holder = new("Jalledex_Mjolnir_DeferredEffects")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        DontDestroyOnLoad(holder);
        current = holder.AddComponent<MjolnirDeferredEffects>();
        return current;
    }

    private void LateUpdate()
    {
        // Drains the whole queue on every LateUpdate rather than spreading spawns across frames.
        while (pending.Count > 0)
        {
            PendingEffect effect = pending.Dequeue();
            MjolnirEffects.CreateVanillaEffectNow(
                effect.PrefabName,
                effect.Position,
                effect.Rotation,
                effect.CleanupMinimumSeconds,
                effect.CleanupMaximumSeconds,
                effect.Profile);
        }
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the static reference, so the next Enqueue builds a
        // fresh scheduler.
        if (current == this)
        {
            current = null;
        }
    }
}
