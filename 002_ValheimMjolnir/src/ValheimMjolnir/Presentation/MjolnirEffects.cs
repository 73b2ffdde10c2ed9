/*
 * Holds the shared fields of the effect class: pool caps, pools with their active sets, material
 * and prefab caches, colours, and the per-frame worthiness visual scale.
 */
using System.Collections.Generic;
using ValheimMjolnir.Worthiness;
using ValheimMjolnir.Configuration;
using UnityEngine;
using Random = UnityEngine.Random;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    private const int MaximumPooledNativeImpactsPerPrefab = 8;
    private const int MaximumPooledShockwaves = 8;
    private const int MaximumPooledLightningBolts = 32;
    private static bool effectGroundSaturationWarned;
    private static Material sharedLightningMaterial;
    private static Material donorMaterial;
    private static bool donorSearched;
    private static bool materialFallbackWarned;
    private static ZNetScene cachedPrefabScene;
    private static readonly Stack<MjolnirShockwave> ShockwavePool = new Stack<MjolnirShockwave>();
    private static readonly Stack<MjolnirLightningBolt> LightningBoltPool = new Stack<MjolnirLightningBolt>();
    /// <summary>
    /// Sized by the bolt pool cap, 32 points, which exceeds the largest bolt of 19 points (18
    /// segments plus one).
    /// </summary>
    private static readonly Vector3[] LightningPointBuffer = new Vector3[MaximumPooledLightningBolts];
    private static readonly HashSet<MjolnirShockwave> ActiveShockwaves = new HashSet<MjolnirShockwave>();
    private static readonly HashSet<MjolnirLightningBolt> ActiveLightningBolts = new HashSet<MjolnirLightningBolt>();
    private static readonly Dictionary<string, Stack<GameObject>> NativeImpactPools = new Dictionary<string, Stack<GameObject>>();
    // Prefab handles resolved from ZNetScene's registry, reset with the scene.
    private static readonly Dictionary<string, GameObject> ScenePrefabCache = new Dictionary<string, GameObject>();
    /// <summary>
    /// Every pooled game effect currently out, so DisposePools can destroy those not yet recycled.
    /// </summary>
    private static readonly HashSet<GameObject> ActiveNativeImpacts = new HashSet<GameObject>();
    /// <summary>
    /// Fixed buffer for the non-allocating ground ray; when it fills, TryFindEffectGround switches
    /// to the allocating query.
    /// </summary>
    private static readonly RaycastHit[] EffectGroundHits = new RaycastHit[MaximumEffectGroundHits];
    private static int lightningVisualScaleFrame = -1;
    private static float lightningVisualScale = 1f;
    internal static readonly Color LightningBlue = new Color(0.46f, 0.82f, 1f, 1f);
    private static readonly Color LightningWhite = new Color(0.92f, 0.98f, 1f, 1f);
    /// <summary>
    /// Searched in order by ResolveDonorMaterial; the first particle material found is used.
    /// </summary>
    private static readonly string[] MaterialDonors =
    {
        "fx_Lightning",
        "fx_chainlightning_hit",
        "fx_lightningweapon_hit",
        "vfx_HitSparks"
    };

    /// <summary>
    /// Worked out once per frame from the local player's worthiness, so the many bolts drawn in one
    /// frame share one lookup; without the service it is 1.
    /// </summary>
    private static float LightningVisualScale
    {
        get
        {
            var frame = Time.frameCount;
            if (frame != lightningVisualScaleFrame)
            {
                lightningVisualScaleFrame = frame;
                lightningVisualScale = MjolnirWorthinessService.Current?.LightningPotencyFor(Player.m_localPlayer).VisualScale ?? 1f;
            }
            return lightningVisualScale;
        }
    }
}
