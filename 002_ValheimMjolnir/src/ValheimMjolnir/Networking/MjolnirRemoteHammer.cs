/*
 * Draws another player's hammer flight as an object without physics that chases the owner's latest
 * snapshot. Create builds it at the first snapshot's pose with the model, trail and lightning.
 * Apply swaps in a new snapshot and its receipt time, and each frame Update extrapolates from that
 * time and eases the transform toward the result. Remove stops the trail and destroys the object.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Net;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Networking
{
    /// <summary>
    /// The rendering of a flight the local game is not simulating.
    ///
    /// A remote hammer has no rigidbody: it is a client-owned object that follows the owner's snapshots, extrapolates
    /// by age, and converges smoothly on the latest truth. Persistent lightning and the trail use the shared
    /// presentation layer, so a remote flight is dressed by the same emitters as a local one.
    /// </summary>
    internal sealed class MjolnirRemoteHammer : MonoBehaviour
    {
        /// <summary>
        /// Per-second rate of the exponential easing in Update; higher values follow the snapshot
        /// more tightly.
        /// </summary>
        private const float ConvergenceRate = 14f;

        private RemoteHammerSnapshot snapshot;
        /// <summary>
        /// Receipt time of the current snapshot; Update measures age against MjolnirNetClock.Now,
        /// so callers should pass times from that clock.
        /// </summary>
        private double appliedAtSeconds;
        private MjolnirLightningTrailEmitter trail;

        internal RemoteHammerSnapshot Snapshot => snapshot;

        internal static MjolnirRemoteHammer Create(in RemoteHammerSnapshot initial, GameObject itemPrefab,
            MjolnirConfig config, double nowSeconds)
        {
            // Without a prefab there is no model to show, so no object is created and callers get
            // null.
            if (itemPrefab == null)
            {
                return null;
            }

            GameObject root = new GameObject("Jalledex_Mjolnir_World_Mirror");
            root.transform.SetPositionAndRotation(MjolnirNetConvert.ToUnity(initial.Position),
                MjolnirNetConvert.ToUnity(initial.Rotation));
            MjolnirHammerVisual.Attach(itemPrefab, root.transform);

            MjolnirRemoteHammer hammer = root.AddComponent<MjolnirRemoteHammer>();
            hammer.snapshot = initial;
            hammer.appliedAtSeconds = nowSeconds;
            hammer.trail = MjolnirLightningTrailEmitter.AttachToHammer(root, config);
            MjolnirEffects.AddPersistentHammerLightning(root, config);
            return hammer;
        }

        internal void Apply(in RemoteHammerSnapshot updated, double nowSeconds)
        {
            snapshot = updated;
            appliedAtSeconds = nowSeconds;
        }

        internal void RefreshVisual(GameObject itemPrefab)
        {
            MjolnirHammerVisual.Attach(itemPrefab, transform);
        }

        internal void Remove()
        {
            trail?.Stop();
            trail = null;
            Object.Destroy(gameObject);
        }

        private void Update()
        {
            // Age grows every frame until the next Apply resets it.
            double age = MjolnirNetClock.Now - appliedAtSeconds;
            Vector3 target = MjolnirNetConvert.ToUnity(snapshot.Extrapolate(age, 0.5f));
            Quaternion targetRotation = MjolnirNetConvert.ToUnity(snapshot.Rotation);

            // Converge rather than snap: extrapolation until the next snapshot can drift, and the simulation is owned elsewhere.
            float weight = 1f - Mathf.Exp(-ConvergenceRate * Time.deltaTime);
            // Frame-rate independent: at 60 fps deltaTime ≈ 0.0167, so weight = 1 - e^(-0.233) ≈
            // 0.21, closing about a fifth of the gap; at 30 fps the weight is ≈ 0.37, which gives
            // the same closure per second.
            transform.SetPositionAndRotation(
                Vector3.Lerp(transform.position, target, weight),
                Quaternion.Slerp(transform.rotation, targetRotation, weight));
        }
    }
}
