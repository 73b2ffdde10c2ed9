/*
 * Keeps sixteen reusable phantom weapon objects under one persistent container object. The first
 * EnsureInitialized call with a prefab builds them: each root gets the model attached, then
 * PhantomHammer adds a trail, tints the renderers, strips colliders, rigidbodies and ZNetViews,
 * and parks the root inactive. Later calls with a different model reattach and re-tint every
 * hammer. A hammer's activeSelf is the only in-use marker: Acquire hands out the first inactive
 * one after Reset, and Release resets it and moves it back under the container. After Dispose,
 * EnsureInitialized and RefreshVisuals do nothing and Acquire returns null.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Sentry
{
    /// <summary>
    /// One pooled phantom weapon. The expensive per-model visual work —
    /// attaching the model, allocating materials, setting up the trail, and
    /// stripping physics and networking — runs once when the pool is built.
    /// Each manifestation only repositions, toggles visibility, and drives
    /// the trajectory state below.
    /// </summary>
    internal sealed class PhantomHammer
    {
        internal GameObject GameObject { get; }
        internal Transform Transform { get; }
        internal Renderer[] Renderers { get; private set; } = Array.Empty<Renderer>();
        internal TrailRenderer Trail { get; }
        internal PhantomState State { get; set; }

        // Trajectory
        internal Character Target { get; set; }
        internal int TargetInstanceId { get; set; }
        internal Vector3 StartPosition { get; set; }
        internal Vector3 ControlPosition { get; set; }
        internal Vector3 TargetPosition { get; set; }
        internal Vector3 Velocity { get; set; }
        internal float Progress { get; set; }
        internal float Duration { get; set; }
        internal float StateTimer { get; set; }
        internal int SlotIndex { get; set; }
        internal int ChainsRemaining { get; set; }
        internal float TrailDetonateAt { get; set; }

        /// <summary>
        /// Acquire treats an active object as taken and skips it, and Reset deactivates the object,
        /// so this flag is what frees a slot.
        /// </summary>
        internal bool IsActive => GameObject != null && GameObject.activeSelf;

        internal PhantomHammer(GameObject root)
        {
            GameObject = root;
            Transform = root.transform;

            // The trail is added once per pooled root and starts with emitting off, so it draws
            // nothing until SetTrailActive(true) is called.
            Trail = root.AddComponent<TrailRenderer>();
            if (Trail != null)
            {
                Trail.material = MjolnirEffects.CreateMaterial();
                MjolnirEffects.Tint(Trail.material, new Color(0.4f, 0.85f, 1f, 0.9f));
                Trail.time = 0.45f;
                Trail.startWidth = 0.16f;
                Trail.endWidth = 0f;
                Trail.startColor = new Color(0.4f, 0.85f, 1f, 0.9f);
                Trail.endColor = new Color(0.1f, 0.4f, 1f, 0f);
                Trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Trail.receiveShadows = false;
                Trail.emitting = false;
            }

            // The TrailRenderer added above is itself a Renderer on the root, so it lands in
            // Renderers; RefreshRenderers skips it, but SetVisible toggles it along with the
            // model.
            RefreshRenderers();
            // Passing true also reaches inactive children, and DestroyImmediate removes each
            // component at once rather than at the end of the frame.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            foreach (ZNetView netView in root.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(netView);
            }

            if (ZNetScene.instance != null)
            {
                Compatibility.ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance);
            }

            // Parked inactive in the same frame it is created; pool Acquire is the only
            // thing that ever activates a projection.
            GameObject.SetActive(false);
        }

        /// <summary>
        /// The renderer set and material colors are tied to the attached model.
        /// Refresh after the one-time visual swap, while keeping the pooled
        /// root, trail, physics removal, and inactive reset unchanged.
        /// </summary>
        internal void RefreshRenderers()
        {
            if (GameObject == null)
            {
                return;
            }

            // Rebuilt from scratch on every call, so renderers from a previously attached model
            // are no longer tracked.
            Renderers = GameObject.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in Renderers)
            {
                if (renderer == Trail)
                {
                    continue;
                }

                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                // Reading renderer.materials gives this renderer its own material instances, so
                // the tint below does not touch the prefab's shared materials; the array is
                // written back after the loop.
                Material[] materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null)
                    {
                        continue;
                    }

                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        // Color times 1.5 scales every channel, alpha included: (0.25, 0.65, 1)
                        // becomes (0.375, 0.975, 1.5) with alpha 1.5, an emission brighter than 1
                        // on blue.
                        material.SetColor("_EmissionColor", new Color(0.25f, 0.65f, 1f) * 1.5f);
                    }

                    if (material.HasProperty("_Color"))
                    {
                        Color original = material.GetColor("_Color");
                        // The color moves 30% of the way toward pale blue; for example white (1,
                        // 1, 1) becomes (0.85, 0.955, 1).
                        material.SetColor("_Color", Color.Lerp(original, new Color(0.5f, 0.85f, 1f), 0.3f));
                    }
                }

                renderer.materials = materials;
            }
        }

        internal void SetVisible(bool visible)
        {
            if (Renderers == null)
            {
                return;
            }

            // Null entries are skipped, so a child renderer destroyed after the last refresh does
            // not throw.
            for (int i = 0; i < Renderers.Length; i++)
            {
                if (Renderers[i] != null)
                {
                    Renderers[i].enabled = visible;
                }
            }
        }

        internal void SetTrailActive(bool active)
        {
            if (Trail != null)
            {
                Trail.emitting = active;
            }
        }

        internal void ClearTrail()
        {
            if (Trail != null)
            {
                // Clearing the old points keeps a reused hammer from drawing a streak back to
                // where it was last used.
                Trail.Clear();
                Trail.emitting = false;
            }
        }

        /// <summary>
        /// Called by Acquire before activation and by Release. It zeroes every trajectory field,
        /// turns visibility back on so a hidden hammer is not handed out invisible, and deactivates
        /// the object last.
        /// </summary>
        internal void Reset()
        {
            State = PhantomState.Inactive;
            Target = null;
            TargetInstanceId = 0;
            StartPosition = Vector3.zero;
            ControlPosition = Vector3.zero;
            TargetPosition = Vector3.zero;
            Velocity = Vector3.zero;
            Progress = 0f;
            Duration = 0f;
            StateTimer = 0f;
            SlotIndex = 0;
            ChainsRemaining = 0;
            TrailDetonateAt = 0f;
            ClearTrail();
            SetVisible(true);

            if (GameObject != null)
            {
                GameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Owns the pre-allocated projections. Visuals only change when the
    /// selected model (or hammer prefab) changes between summons.
    /// </summary>
    internal sealed class PhantomHammerPool : IDisposable
    {
        private const int PoolCapacity = 16;

        private readonly System.Collections.Generic.List<PhantomHammer> pool = new System.Collections.Generic.List<PhantomHammer>(PoolCapacity);
        private GameObject container;
        /// <summary>
        /// The first build overwrites this, so its starting value is never compared against a
        /// model.
        /// </summary>
        private MjolnirModelSelection activeModel = (MjolnirModelSelection)(-1);
        private bool disposed;

        internal int Count => pool.Count;

        internal void EnsureInitialized(GameObject itemPrefab, MjolnirModelSelection model)
        {
            // A null prefab returns before the container is created, so nothing is allocated until
            // a usable prefab arrives.
            if (disposed || itemPrefab == null)
            {
                return;
            }

            if (container == null)
            {
                container = new GameObject("Jalledex_Mjolnir_PhantomPool");
                // The container survives scene loads, and so do the pooled hammers parented under
                // it.
                UnityEngine.Object.DontDestroyOnLoad(container);
            }

            // The pool is built only while empty; once filled, a call with the same model does
            // nothing and a call with a different model only refreshes visuals.
            if (pool.Count == 0)
            {
                activeModel = model;

                // Each pass adds one hammer, so the loop runs PoolCapacity times and the names run
                // from index 0 to 15.
                while (pool.Count < PoolCapacity)
                {
                    int index = pool.Count;
                    var root = new GameObject($"Jalledex_PhantomHammer_{index}");
                    root.transform.SetParent(container.transform, false);

                    MjolnirHammerVisual.Attach(itemPrefab, root.transform);

                    var hammer = new PhantomHammer(root);
                    pool.Add(hammer);
                }
            }
            else if (activeModel != model)
            {
                // Runs after Attach has already been done once, so RefreshRenderers collects the
                // renderers of the newly attached model.
                RefreshVisuals(itemPrefab, model);
            }
        }

        internal void RefreshVisuals(GameObject itemPrefab, MjolnirModelSelection model)
        {
            if (disposed || itemPrefab == null || pool.Count == 0)
            {
                return;
            }

            // The model is recorded before the loop, so hammers whose objects were destroyed are
            // skipped without holding back the update.
            activeModel = model;
            for (int i = 0; i < pool.Count; i++)
            {
                PhantomHammer projection = pool[i];
                if (projection.GameObject == null)
                {
                    continue;
                }

                // The new model is attached to the existing root, so the trail and the earlier
                // removal of physics and networking stay in place.
                MjolnirHammerVisual.Attach(itemPrefab, projection.Transform);
                projection.RefreshRenderers();
            }
        }

        internal PhantomHammer Acquire()
        {
            if (disposed)
            {
                return null;
            }

            // A linear first-free scan; when all sixteen are active this returns null, so callers
            // must handle having no hammer.
            for (int i = 0; i < pool.Count; i++)
            {
                PhantomHammer hammer = pool[i];
                if (hammer.IsActive)
                {
                    continue;
                }

                // Resetting first means a handed-out hammer always starts from zeroed trajectory
                // state with its trail cleared.
                hammer.Reset();
                hammer.GameObject.SetActive(true);
                return hammer;
            }

            return null;
        }

        internal void Release(PhantomHammer hammer)
        {
            if (hammer == null)
            {
                return;
            }

            hammer.Reset();

            if (container != null && hammer.GameObject != null)
            {
                // Passing false keeps local coordinates, so the hammer's local transform carries
                // over unchanged under the container.
                hammer.Transform.SetParent(container.transform, false);
            }
        }

        internal void ReleaseAll()
        {
            for (int i = 0; i < pool.Count; i++)
            {
                // Every hammer is released, idle ones included; Reset on an already inactive
                // hammer leaves it in the same state.
                Release(pool[i]);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // The flag is set first, so a second Dispose and any later EnsureInitialized,
            // RefreshVisuals or Acquire return early. Destroying the container also destroys the
            // hammers parented under it.
            disposed = true;
            ReleaseAll();
            pool.Clear();

            if (container != null)
            {
                UnityEngine.Object.Destroy(container);
                container = null;
            }
        }
    }
}
