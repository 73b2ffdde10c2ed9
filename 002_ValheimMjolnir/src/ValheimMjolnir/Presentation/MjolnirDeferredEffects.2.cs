/*
 * Defers creation of vanilla effects to a later frame phase. Enqueue lazily creates one hidden
 * host object that persists across scene loads and carries this component, then queues the
 * request. The host's LateUpdate drains the whole queue and hands each request, in arrival order,
 * to MjolnirEffects.CreateVanillaEffectNow. At most 256 requests may wait; further ones are
 * dropped with a single warning. Clear discards waiting requests, and OnDestroy releases the
 * static host reference so the next Enqueue builds a new host.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    // Defers creation of vanilla effects to LateUpdate, capping how many may wait at once.
    internal sealed class MjolnirDeferredEffects : MonoBehaviour
    {
        private const int MaximumPending = 256;

        private static MjolnirDeferredEffects current;
        /// <summary>
        /// Static and never reset, so the overflow warning is logged once even if the host is later
        /// recreated.
        /// </summary>
        private static bool saturationWarned;

        private readonly Queue<PendingEffect> pending = new Queue<PendingEffect>();

        internal static void Enqueue(
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            float cleanupMinimumSeconds,
            float cleanupMaximumSeconds,
            MjolnirNativeEffectProfile profile)
        {
            MjolnirDeferredEffects instance = Ensure();
            if (instance == null)
            {
                return;
            }

            // With 256 requests already waiting, the next one is discarded rather than queued.
            if (instance.pending.Count >= MaximumPending)
            {
                if (!saturationWarned)
                {
                    saturationWarned = true;
                    Debug.LogWarning(
                        $"Mjolnir deferred effect queue exceeded {MaximumPending} entries; dropping the excess.");
                }

                return;
            }

            instance.pending.Enqueue(new PendingEffect(
                prefabName,
                position,
                rotation,
                cleanupMinimumSeconds,
                cleanupMaximumSeconds,
                profile));
        }

        internal static void Clear()
        {
            // Does nothing when no host exists, and never creates one.
            current?.pending.Clear();
        }

        private static MjolnirDeferredEffects Ensure()
        {
            // Unity's overloaded == treats a destroyed component as null, so a destroyed host is
            // replaced here.
            if (current != null)
            {
                return current;
            }

            GameObject owner = new GameObject("Jalledex_Mjolnir_DeferredEffects");
            // The host is hidden from the hierarchy, not saved, and kept across scene loads, so
            // queued effects survive a scene change.
            owner.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(owner);
            current = owner.AddComponent<MjolnirDeferredEffects>();
            return current;
        }

        private void LateUpdate()
        {
            // The loop runs until the queue is empty, so requests enqueued while effects are being
            // created also run in this same pass.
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
            // A host that is no longer the current one must not clear the reference to its
            // replacement.
            if (current == this)
            {
                current = null;
            }
        }

        /// <summary>
        /// Snapshot of one Enqueue call's arguments.
        /// </summary>
        private readonly struct PendingEffect
        {
            internal PendingEffect(
                string prefabName,
                Vector3 position,
                Quaternion rotation,
                float cleanupMinimumSeconds,
                float cleanupMaximumSeconds,
                MjolnirNativeEffectProfile profile)
            {
                PrefabName = prefabName;
                Position = position;
                Rotation = rotation;
                CleanupMinimumSeconds = cleanupMinimumSeconds;
                CleanupMaximumSeconds = cleanupMaximumSeconds;
                Profile = profile;
            }

            internal string PrefabName { get; }

            internal Vector3 Position { get; }

            internal Quaternion Rotation { get; }

            internal float CleanupMinimumSeconds { get; }

            internal float CleanupMaximumSeconds { get; }

            internal MjolnirNativeEffectProfile Profile { get; }
        }
    }
}
