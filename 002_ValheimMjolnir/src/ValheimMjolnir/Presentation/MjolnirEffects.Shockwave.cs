/*
 * Pools shockwave objects: acquiring reuses a deactivated instance or creates one, releasing
 * deactivates it for reuse unless 8 are already pooled, and both keep the active set in step so
 * DisposePools can reach every instance.
 */
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    private static MjolnirShockwave AcquireShockwave()
    {
        while (ShockwavePool.Count > 0)
        {
            var pooled = ShockwavePool.Pop();
            if (pooled == null) continue;
            pooled.gameObject.SetActive(true);
            ActiveShockwaves.Add(pooled);
            return pooled;
        }

        var created = new GameObject("Jalledex_Mjolnir_Shockwave").AddComponent<MjolnirShockwave>();
        ActiveShockwaves.Add(created);
        return created;
    }

    internal static void ReleaseShockwave(MjolnirShockwave shockwave)
    {
        if (shockwave == null) return;
        ActiveShockwaves.Remove(shockwave);
        if (ShockwavePool.Count >= MaximumPooledShockwaves)
        {
            Object.Destroy(shockwave.gameObject);
            return;
        }
        shockwave.gameObject.SetActive(false);
        ShockwavePool.Push(shockwave);
    }
}
