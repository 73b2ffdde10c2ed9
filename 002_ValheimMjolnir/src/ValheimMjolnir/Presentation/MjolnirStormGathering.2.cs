/*
 * Builds a particle storm on a root object held CloudHeight above the player: a cloud system, a
 * wind system and, unless the Low performance preset is set, a motes system, all drawing with one
 * shared material. Create gates construction, then the caller drives SetCharge each frame: it
 * moves the root back over the player, rescales colour, size and emission from the clamped
 * opacity, and schedules random distant lightning by charge. Announce fires one full-charge flash
 * at the hammer. Release only stops emission, so living particles fade; Destroy removes the root
 * and its children once, after which SetCharge and Announce return early.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// A storm forming directly above the charging player and fading cleanly away on release.
/// </summary>
/// <remarks>
/// Cloud base ≈26 m up, cloud band ≈3 m thick over a ≈17 m radius, storm seen from beneath:
/// wind rising toward the cloud, upward motes, distant flashes around cloud base.
/// Fully torn down by <see cref="Destroy"/> on release.
/// </remarks>
internal sealed class MjolnirStormGathering
{
    /// <summary>
    /// Offset of the root above the player. It is also the top of the cloud size range in
    /// ApplyCloud, and it sets how far the wind emitter is pushed back down.
    /// </summary>
    private const float CloudHeight = 26f;
    /// <summary>
    /// Radius of the cloud spawn sphere and of the flash ring, and the top wind start speed at full
    /// opacity.
    /// </summary>
    private const float CloudRadius = 17f;

    private readonly GameObject root;
    private readonly ParticleSystem cloud;
    private readonly ParticleSystem wind;
    private readonly ParticleSystem motes;
    private readonly MjolnirConfig config;
    private readonly Transform anchor;

    /// <summary>
    /// Time.time before which no distant flash fires. It starts at 0, so the first tick at or above
    /// the charge threshold flashes at once.
    /// </summary>
    private float nextFlash;
    /// <summary>
    /// Last clamped 0..1 opacity from SetCharge; every Apply method and the tint interpolate from
    /// it.
    /// </summary>
    private float currentOpacity;
    /// <summary>
    /// Set by Destroy so that later calls skip the torn-down root.
    /// </summary>
    private bool destroyed;

    private MjolnirStormGathering(Player player, MjolnirConfig settings)
    {
        config = settings;
        anchor = player.transform;
        root = new GameObject("Jalledex_Mjolnir_StormGathering");
        root.transform.position = anchor.position + (Vector3.up * CloudHeight);

        Material material = MjolnirEffects.CreateMaterial();
        // The single material goes on the root, the object Destroy removes, and every child
        // renderer uses it as sharedMaterial.
        root.AddComponent<MjolnirMaterialOwner>().Material = material;

        // Low preset lowers cloud and wind caps and skips motes entirely; null motes are skipped
        // by ApplyMotes and StopEmitting.
        bool sparse = settings.Performance.Value == PerformancePreset.Low;
        cloud = BuildCloud(material, sparse);
        wind = BuildWind(material, sparse);
        motes = sparse ? null : BuildMotes(material);
    }

    /// <summary>Creates the formation unless the platform offers no safe rendering.</summary>
    internal static MjolnirStormGathering Create(Player player, MjolnirConfig settings)
    {
        // Returns null when there is no graphics device, the player is missing or destroyed, or
        // materials are unavailable, so callers must null-check the result.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            || player == null || !(bool)player
            || !MjolnirEffects.MaterialsAvailable)
        {
            return null;
        }

        return new MjolnirStormGathering(player, settings);
    }

    /// <summary>Applies the current computed charge opacity; null torndown reference is ignored.</summary>
    internal void SetCharge(float opacity, float charge)
    {
        // The anchor check uses Unity's overloaded null test, so a destroyed player transform also
        // stops updates.
        if (destroyed || root == null || anchor == null)
        {
            return;
        }

        currentOpacity = Mathf.Clamp01(opacity);
        // The root follows the player, but the systems simulate in world space, so particles
        // already emitted stay where they spawned.
        root.transform.position = anchor.position + (Vector3.up * CloudHeight);
        Color tint = DeepenedSkyColor();
        ApplyCloud(tint);
        ApplyWind();
        ApplyMotes();
        TickDistantFlashes(Mathf.Clamp01(charge));
    }

    /// <summary>Fires a full-strength flash near where the hammer meets the cloud.</summary>
    internal void Announce(Vector3 hammerPoint)
    {
        if (destroyed || root == null)
        {
            return;
        }

        Vector3 near = new Vector3(hammerPoint.x, root.transform.position.y, hammerPoint.z);
        Vector2 spread = UnityEngine.Random.insideUnitCircle * (CloudRadius * 0.35f);
        Vector3 far = near + new Vector3(spread.x, UnityEngine.Random.Range(-2f, 2f), spread.y);
        FireDistantFlash(near, far, 1f);
    }

    /// <summary>Ceases emission; particles already living fade out naturally.</summary>
    internal void Release()
    {
        StopEmitting(cloud);
        StopEmitting(wind);
        StopEmitting(motes);
    }

    /// <summary>Destroys every child system and the material with the formation.</summary>
    internal void Destroy()
    {
        if (destroyed || root == null)
        {
            return;
        }

        destroyed = true;
        UnityEngine.Object.Destroy(root);
    }

    private Color DeepenedSkyColor()
    {
        Color fog = RenderSettings.fog ? RenderSettings.fogColor : new Color(0.35f, 0.38f, 0.44f, 1f);
        // The blend toward near-black runs from 0.55 at opacity 0 to 0.85 at opacity 1, and alpha
        // from 0 to 0.62. At opacity 0.5: blend 0.70, alpha 0.31.
        Color tint = Color.Lerp(fog, new Color(0.06f, 0.07f, 0.11f, 1f), 0.55f + (0.30f * currentOpacity));
        tint.a = Mathf.Lerp(0f, 0.62f, currentOpacity);
        return tint;
    }

    private void ApplyCloud(Color tint)
    {
        if (cloud == null)
        {
            return;
        }

        ParticleSystem.MainModule main = cloud.main;
        // Start colour and size only affect new particles, so a change blends in over the cloud's
        // 9 s lifetime.
        main.startColor = tint;
        // Size runs 14 at opacity 0, 20 at 0.5, and 26 at 1.
        main.startSize = Mathf.Lerp(14f, CloudHeight, currentOpacity);
    }

    private void ApplyWind()
    {
        if (wind == null)
        {
            return;
        }

        ParticleSystem.EmissionModule emission = wind.emission;
        // Wind is built with zero emission, so nothing shows until SetCharge raises opacity. Full
        // opacity gives 34 per second and start speed 17.
        emission.rateOverTime = Mathf.Lerp(0f, 34f, currentOpacity);
        ParticleSystem.MainModule main = wind.main;
        main.startColor = new Color(0.72f, 0.82f, 0.95f, Mathf.Lerp(0f, 0.3f, currentOpacity));
        main.startSpeed = Mathf.Lerp(6f, CloudRadius, currentOpacity);
    }

    private void ApplyMotes()
    {
        if (motes == null)
        {
            return;
        }

        ParticleSystem.EmissionModule emission = motes.emission;
        // Motes also start at zero emission and rise to 26 per second at full opacity.
        emission.rateOverTime = Mathf.Lerp(0f, 26f, currentOpacity);
        ParticleSystem.MainModule main = motes.main;
        main.startColor = new Color(0.6f, 0.83f, 1f, Mathf.Lerp(0f, 0.65f, currentOpacity));
    }

    private void TickDistantFlashes(float charge)
    {
        // No flashes below 8% charge or before the scheduled time.
        if (charge < 0.08f || Time.time < nextFlash || root == null)
        {
            return;
        }

        // The base gap falls from 3.4 s at charge 0 to 0.55 s at charge 1, scaled by a 0.65..1.15
        // jitter. At charge 0.5 the base is 1.975 s, so the gap is about 1.28..2.27 s.
        nextFlash = Time.time + (UnityEngine.Random.Range(0.65f, 1.15f) * Mathf.Lerp(3.4f, 0.55f, charge));
        // Start points are within the cloud radius horizontally, between 3 m below and 2 m above
        // cloud base.
        Vector2 ring = UnityEngine.Random.insideUnitCircle * CloudRadius;
        Vector3 start = root.transform.position + new Vector3(
            ring.x,
            UnityEngine.Random.Range(-3f, 2f),
            ring.y);
        // The bolt runs 5..13 m horizontally from its start, with ±2 m vertical drift.
        Vector2 reach = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(5f, 13f);
        Vector3 end = start + new Vector3(reach.x, UnityEngine.Random.Range(-2f, 2f), reach.y);
        FireDistantFlash(start, end, charge);
    }

    private void FireDistantFlash(Vector3 start, Vector3 end, float charge)
    {
        // Both calls scale with charge. At the 0.08 threshold the first Lerp gives 0.552 and the
        // light's gives 0.606; the light is placed at the bolt's midpoint.
        MjolnirEffects.CreateSilentLightningBolt(
            start,
            end,
            config,
            Mathf.Lerp(0.5f, 1.15f, charge),
            UnityEngine.Random.Range(0.12f, 0.2f),
            1f);
        MjolnirLighting.Flash(
            Vector3.Lerp(start, end, 0.5f),
            Mathf.Lerp(0.55f, 1.25f, charge),
            UnityEngine.Random.Range(0.16f, 0.26f),
            config,
            6);
    }

    // ---- system construction ----

    private ParticleSystem BuildCloud(Material material, bool sparse)
    {
        ParticleSystem system = BuildSystem(material, "Cloud", Vector3.zero, ParticleSystemRenderMode.Billboard);
        ParticleSystem.MainModule main = system.main;
        main.startLifetime = 9f;
        main.startSpeed = 0.4f;
        main.startSize = 16f;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Steady state would need rate × lifetime particles (4.5 × 9 = 40.5; sparse 2.2 × 9 =
        // 19.8), so these caps limit the density.
        main.maxParticles = sparse ? 14 : 34;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTime = sparse ? 2.2f : 4.5f;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = CloudRadius;
        // Flattening the 17 m sphere to 16% height gives a band about ±2.7 m around cloud base.
        shape.scale = new Vector3(1f, 0.16f, 1f);
        ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.orbitalY = new ParticleSystem.MinMaxCurve(0.06f);
        system.Play();
        return system;
    }

    private ParticleSystem BuildWind(Material material, bool sparse)
    {
        // An offset of -CloudHeight puts the wind emitter back at the player's position.
        ParticleSystem system = BuildSystem(
            material,
            "Wind",
            new Vector3(0f, -CloudHeight, 0f),
            ParticleSystemRenderMode.Stretch);
        ParticleSystem.MainModule main = system.main;
        main.startLifetime = 1.5f;
        main.startSpeed = 9f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
        main.maxParticles = sparse ? 40 : 110;
        main.gravityModifier = -0.25f;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 9f;
        shape.radiusThickness = 0.75f;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.y = new ParticleSystem.MinMaxCurve(3.5f);
        velocity.orbitalY = new ParticleSystem.MinMaxCurve(2.6f);
        // Upward velocity, orbit around Y, negative radial pull and negative gravity together make
        // particles spiral inward and rise.
        velocity.radial = new ParticleSystem.MinMaxCurve(-1.8f);
        system.GetComponent<ParticleSystemRenderer>().lengthScale = 3.2f;
        system.Play();
        return system;
    }

    private ParticleSystem BuildMotes(Material material)
    {
        // At -25 under a root 26 m up, motes spawn about 1 m above the player's position.
        ParticleSystem system = BuildSystem(
            material,
            "Motes",
            new Vector3(0f, -25f, 0f),
            ParticleSystemRenderMode.Billboard);
        ParticleSystem.MainModule main = system.main;
        main.startLifetime = 2.6f;
        main.startSpeed = 1.4f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
        main.maxParticles = 90;
        main.gravityModifier = -0.12f;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 4.5f;
        ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.y = new ParticleSystem.MinMaxCurve(1.1f);
        velocity.orbitalY = new ParticleSystem.MinMaxCurve(1.4f);
        system.Play();
        return system;
    }

    private ParticleSystem BuildSystem(
        Material material,
        string name,
        Vector3 localPosition,
        ParticleSystemRenderMode renderMode)
    {
        GameObject child = new GameObject(name);
        // worldPositionStays false makes the localPosition below relative to the root.
        child.transform.SetParent(root.transform, false);
        child.transform.localPosition = localPosition;
        ParticleSystem system = child.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        // Play is deferred; each Build method calls Play only after configuring its modules.
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // Stopping does not disable or destroy the child, so only Destroy tears objects down.
        main.stopAction = ParticleSystemStopAction.None;
        ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = renderMode;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sortingFudge = 4f;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = true;
        return system;
    }

    private static void StopEmitting(ParticleSystem system)
    {
        if (system != null)
        {
            // Stops emission, including on child systems; existing particles finish their
            // lifetimes.
            system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
