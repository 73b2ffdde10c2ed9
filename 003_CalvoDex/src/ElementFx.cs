using CalvoDex.NorseFx;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// Spawns the elemental strike and landing effects, removed after their duration. The Norse FX
/// prefab is used when that option is on and the bundle holds it; otherwise a plain object stands
/// in for the missing art. Lightning strikes and Lightning landings also flash a tinted light.
/// </summary>
internal static class ElementFx
{
    internal static void Spawn(Element element, Vector3 position, float duration, float radius, float height, Color tint)
    {
        GameObject fx = Create(element, "Strike", position, duration, tint);
        fx.transform.localScale = new Vector3(radius, radius * height, radius);
        if (element == Element.Lightning)
            AddFlash(fx, radius, tint);
    }

    internal static void SpawnLanding(Element element, Vector3 position, float duration, float radius, Color tint)
    {
        GameObject fx = Create(element, "Landing", position, duration, tint);
        fx.transform.localScale = new Vector3(radius, 1f, radius);
        if (element == Element.Lightning)
            AddFlash(fx, radius, tint);
    }

    private static GameObject Create(Element element, string kind, Vector3 position, float duration, Color tint)
    {
        GameObject prefab = NorseFxResolver.GetPrefab(NorseFxCatalog.VfxFor(element));
        GameObject fx = prefab != null
            ? Object.Instantiate(prefab, position, Quaternion.identity)
            : new GameObject("Obdator_" + element + kind);
        fx.transform.position = position;
        foreach (ParticleSystem particles in fx.GetComponentsInChildren<ParticleSystem>())
        {
            ParticleSystem.MainModule main = particles.main;
            main.startColor = tint;
        }
        Object.Destroy(fx, Mathf.Max(0.1f, duration));
        return fx;
    }

    /// <summary>
    /// The light's range follows the effect radius, at least 4 m.
    /// </summary>
    private static void AddFlash(GameObject fx, float radius, Color tint)
    {
        Light light = fx.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = tint;
        light.range = Mathf.Max(4f, radius * 4f);
        light.intensity = 3f;
    }
}
