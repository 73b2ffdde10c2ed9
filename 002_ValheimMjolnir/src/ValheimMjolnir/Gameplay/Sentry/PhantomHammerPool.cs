/*
 * Keeps sixteen phantom hammers under one container that survives scene loads. EnsureInitialized
 * builds them on first use from the item prefab and the chosen model, and reattaches visuals when
 * the model changes. Acquire hands out the first inactive phantom after resetting it; Release
 * resets one and parents it back under the container. After Dispose, initialization and
 * acquisition do nothing.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Sentry;

/// <summary>
/// Fixed-size pool of visual-only phantom hammers parented under a persistent
/// container. Renderers are held as references on each phantom.
/// </summary>
internal sealed class PhantomHammerPool : IDisposable
{
    private const int PoolCapacity = 16;

    private UnityEngine.GameObject? container;
    private readonly System.Collections.Generic.List<PhantomHammer> pool = new(PoolCapacity);
    private bool disposed;
    /// <summary>
    /// Holds the model used for the last build or refresh; EnsureInitialized compares against it to
    /// detect a change.
    /// </summary>
    private MjolnirModelSelection activeModel = (MjolnirModelSelection)(-1);

    internal int Count => pool.Count;

    internal void EnsureInitialized(UnityEngine.GameObject itemPrefab, MjolnirModelSelection model)
    {
        if (disposed || itemPrefab == null)
        {
            return;
        }

        // Created once and marked DontDestroyOnLoad, so the pooled phantoms persist across scene
        // changes.
        if (container == null)
        {
            container = new UnityEngine.GameObject("Jalledex_Mjolnir_PhantomPool");
            UnityEngine.Object.DontDestroyOnLoad(container);
        }

        // The whole pool is built in one call up to PoolCapacity; later calls only refresh visuals
        // when the model differs.
        if (pool.Count == 0)
        {
            activeModel = model;
            while (pool.Count < PoolCapacity)
            {
                int idx = pool.Count;
                var phantomObj = new UnityEngine.GameObject($"Jalledex_PhantomHammer_{idx}");
                // Parented with worldPositionStays false, so the new object keeps its zero local
                // transform under the container.
                phantomObj.transform.SetParent(container.transform, false);
                MjolnirHammerVisual.Attach(itemPrefab, phantomObj.transform);
                var phantom = new PhantomHammer(phantomObj);
                pool.Add(phantom);
            }
        }
        else if (activeModel != model)
        {
            RefreshVisuals(itemPrefab, model);
        }
    }

    internal void RefreshVisuals(UnityEngine.GameObject itemPrefab, MjolnirModelSelection model)
    {
        if (disposed || itemPrefab == null || pool.Count == 0)
        {
            return;
        }

        activeModel = model;
        for (int i = 0; i < pool.Count; i++)
        {
            var phantom = pool[i];
            if (phantom.GameObject == null)
            {
                continue;
            }

            MjolnirHammerVisual.Attach(itemPrefab, phantom.Transform);
            phantom.RefreshRenderers();
        }
    }

    /// <summary>
    /// Linear scan for the first inactive phantom. Returns null when all sixteen are active, so
    /// callers must handle exhaustion.
    /// </summary>
    internal PhantomHammer? Acquire()
    {
        if (disposed)
        {
            return null;
        }

        for (int i = 0; i < pool.Count; i++)
        {
            var phantom = pool[i];
            if (phantom.GameObject != null && !phantom.IsActive)
            {
                // Reset deactivates the object, so activation has to follow it.
                phantom.Reset();
                phantom.GameObject.SetActive(true);
                return phantom;
            }
        }
        return null;
    }

    internal void Release(PhantomHammer hammer)
    {
        if (hammer == null) return;
        // Reset deactivates the phantom, which returns it to the free set. Parenting it back under
        // the container undoes any parenting done while it was in use.
        hammer.Reset();

        if (container != null && hammer.GameObject != null)
        {
            hammer.Transform.SetParent(container.transform, false);
        }
    }

    internal void ReleaseAll()
    {
        for (int i = 0; i < pool.Count; i++)
        {
            Release(pool[i]);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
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
