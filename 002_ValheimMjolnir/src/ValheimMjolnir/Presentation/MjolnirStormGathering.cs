/*
 * Builds a storm field that tracks the player while a throw charges: a root object kept
 * CloudHeight above the player carries three child particle systems (cloud disc, rising wind ring,
 * and motes except on the Low preset), all drawing with one material that is handed to a
 * MjolnirMaterialOwner on the root. Create returns null when there is no graphics device, no live
 * player or no effect materials, so callers must null-check. The caller then drives SetCharge each
 * frame, may call Announce for a flash over the hammer, calls Release to stop emission, and calls
 * Destroy to remove the root. MjolnirSummonChargeFade, the second class, is a timer that destroys
 * its GameObject after a set time and destroys the material it was given along with it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// Atmosphere owned by the throw charge: a cloud field above the player that
  /// darkens with the charge, wind and motes rising around the player, and
  /// distant lightning flashes that grow more frequent as the charge builds.
  /// </summary>
  internal sealed class MjolnirStormGathering
  {
    /// <summary>
    /// Also used as the largest cloud particle size and the highest mote emission rate.
    /// </summary>
    private const float CloudHeight = 26f;
    /// <summary>
    /// Also used as the scatter radius for distant flashes and the top wind start speed.
    /// </summary>
    private const float CloudRadius = 17f;
    private readonly GameObject root;
    private readonly ParticleSystem cloud;
    private readonly ParticleSystem wind;
    private readonly ParticleSystem motes;
    private readonly MjolnirConfig config;
    private readonly Transform anchor;
    /// <summary>
    /// Time.time before which no distant flash fires; it starts at 0, so the first SetCharge with
    /// enough charge flashes at once.
    /// </summary>
    private float nextFlash;
    /// <summary>
    /// Clamped to 0..1 in SetCharge; every Apply method lerps from it.
    /// </summary>
    private float currentOpacity;
    /// <summary>
    /// Set once by Destroy so later calls on this instance do nothing.
    /// </summary>
    private bool destroyed;

    private MjolnirStormGathering(Player player, MjolnirConfig settings)
    {
      config = settings;
      anchor = player.transform;
      root = new GameObject("Jalledex_Mjolnir_StormGathering");
      // The root is not parented to the player, so SetCharge moves it back over the anchor on
      // every call.
      root.transform.position = anchor.position + Vector3.up * CloudHeight;
      Material material = MjolnirEffects.CreateMaterial();
      root.AddComponent<MjolnirMaterialOwner>().Material = material;
      // The Low preset lowers particle caps and rates and leaves motes null; the Apply and Stop
      // helpers all accept a null system.
      bool sparse = settings.Performance.Value == PerformancePreset.Low;
      cloud = BuildCloud(material, sparse);
      wind = BuildWind(material, sparse);
      motes = sparse ? null : BuildMotes(material);
    }

    internal static MjolnirStormGathering Create(Player player, MjolnirConfig settings)
    {
      // The null comparison and the bool test together reject both a null reference and a
      // destroyed Unity object.
      if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || player == null || !player)
        return null;
      if (!MjolnirEffects.MaterialsAvailable)
        return null;
      return new MjolnirStormGathering(player, settings);
    }

    /// <summary>
    /// Opacity drives colour, size and rates; charge only sets how often distant flashes fire. Both
    /// are clamped to 0..1.
    /// </summary>
    internal void SetCharge(float opacity, float charge)
    {
      if (destroyed || root == null || anchor == null)
        return;

      currentOpacity = Mathf.Clamp01(opacity);
      root.transform.position = anchor.position + Vector3.up * CloudHeight;
      Color sky = DeepenedSkyColor();
      ApplyCloud(sky);
      ApplyWind();
      ApplyMotes();
      TickDistantFlashes(Mathf.Clamp01(charge));
    }

    internal void Announce(Vector3 hammerPoint)
    {
      if (destroyed || root == null)
        return;
      // Keeps the hammer's horizontal position but uses the cloud's height, so the bolt starts in
      // the cloud above the hammer.
      Vector3 cloudBase = new Vector3(hammerPoint.x, root.transform.position.y, hammerPoint.z);
      Vector2 offset = Random.insideUnitCircle * 5.95f;
      FireDistantFlash(cloudBase, cloudBase + new Vector3(offset.x, Random.Range(-2f, 2f), offset.y), 1f);
    }

    /// <summary>
    /// Existing particles finish their lifetimes; the root stays until Destroy is called.
    /// </summary>
    internal void Release()
    {
      StopEmitting(cloud);
      StopEmitting(wind);
      StopEmitting(motes);
    }

    internal void Destroy()
    {
      if (destroyed || root == null)
        return;
      destroyed = true;
      Object.Destroy(root);
    }

    private Color DeepenedSkyColor()
    {
      // Fog colour (or a fixed grey-blue without fog) is blended toward near-black by 0.55 at
      // opacity 0 and by 0.85 at opacity 1; the alpha then rises from 0 to 0.62, so the cloud is
      // invisible at zero opacity.
      Color ambient = Color.Lerp(RenderSettings.fog ? RenderSettings.fogColor : new Color(0.35f, 0.38f, 0.44f, 1f), new Color(0.06f, 0.07f, 0.11f, 1f), 0.55f + 0.3f * currentOpacity);
      ambient.a = Mathf.Lerp(0f, 0.62f, currentOpacity);
      return ambient;
    }

    private void ApplyCloud(Color tint)
    {
      if (cloud == null)
        return;
      ParticleSystem.MainModule main = cloud.main;
      main.startColor = tint;
      // Cloud particles grow from 14 to 26 units as opacity goes from 0 to 1.
      main.startSize = Mathf.Lerp(14f, CloudHeight, currentOpacity);
    }

    private void ApplyWind()
    {
      if (wind == null)
        return;
      ParticleSystem.EmissionModule emission = wind.emission;
      // No wind is emitted at opacity 0; at 0.5 the rate is 17 per second and the start speed is
      // 11.5.
      emission.rateOverTime = Mathf.Lerp(0f, 34f, currentOpacity);
      ParticleSystem.MainModule main = wind.main;
      main.startColor = new Color(0.72f, 0.82f, 0.95f, Mathf.Lerp(0f, 0.3f, currentOpacity));
      main.startSpeed = Mathf.Lerp(6f, CloudRadius, currentOpacity);
    }

    private void ApplyMotes()
    {
      if (motes == null)
        return;
      ParticleSystem.EmissionModule emission = motes.emission;
      // Motes rise from no emission to 26 per second at full opacity.
      emission.rateOverTime = Mathf.Lerp(0f, CloudHeight, currentOpacity);
      ParticleSystem.MainModule main = motes.main;
      main.startColor = new Color(0.6f, 0.83f, 1f, Mathf.Lerp(0f, 0.65f, currentOpacity));
    }

    private void TickDistantFlashes(float charge)
    {
      // Charge under 0.08 never flashes.
      if (charge < 0.08f || Time.time < nextFlash || root == null)
        return;
      // Charge 0.08 gives about 3.17 s between flashes, and charge 1 gives 0.55 s; the random
      // factor then spreads that by 0.65 to 1.15, for example 0.36 to 0.63 s at full charge.
      float interval = Mathf.Lerp(3.4f, 0.55f, charge);
      nextFlash = Time.time + Random.Range(0.65f, 1.15f) * interval;
      Vector2 flatOffset = Random.insideUnitCircle * CloudRadius;
      Vector3 cloudBase = root.transform.position + new Vector3(flatOffset.x, Random.Range(-3f, 2f), flatOffset.y);
      // The normalized direction scaled by 5 to 13 makes each bolt reach at least 5 units sideways
      // from its start.
      Vector2 direction = Random.insideUnitCircle.normalized * Random.Range(5f, 13f);
      Vector3 attachPoint = cloudBase + new Vector3(direction.x, Random.Range(-2f, 2f), direction.y);
      FireDistantFlash(cloudBase, attachPoint, charge);
    }

    private void FireDistantFlash(Vector3 start, Vector3 end, float charge)
    {
      // A higher charge scales the bolt's strength argument from 0.5 to 1.15 and the light flash
      // at the bolt's midpoint from 0.55 to 1.25.
      MjolnirEffects.CreateSilentLightningBolt(start, end, config, Mathf.Lerp(0.5f, 1.15f, charge), Random.Range(0.12f, 0.2f), 1f);
      MjolnirLighting.Flash(Vector3.Lerp(start, end, 0.5f), Mathf.Lerp(0.55f, 1.25f, charge), Random.Range(0.16f, 0.26f), config, 6);
    }

    private ParticleSystem BuildCloud(Material material, bool sparse)
    {
      // Local zero puts the cloud at the root, CloudHeight above the player.
      ParticleSystem system = BuildSystem(material, "Cloud", Vector3.zero, ParticleSystemRenderMode.Billboard);
      ParticleSystem.MainModule main = system.main;
      main.startLifetime = 9f;
      main.startSpeed = 0.4f;
      main.startSize = 16f;
      main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
      main.maxParticles = sparse ? 14 : 34;
      ParticleSystem.EmissionModule emission = system.emission;
      emission.rateOverTime = sparse ? 2.2f : 4.5f;
      ParticleSystem.ShapeModule shape = system.shape;
      shape.enabled = true;
      shape.shapeType = ParticleSystemShapeType.Sphere;
      shape.radius = CloudRadius;
      // A sphere of radius 17 squashed to 0.16 in Y spawns a flat disc about 2.7 units thick.
      shape.scale = new Vector3(1f, 0.16f, 1f);
      ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
      velocity.enabled = true;
      velocity.space = ParticleSystemSimulationSpace.Local;
      // A slow local orbit turns the whole cloud disc.
      velocity.orbitalY = new ParticleSystem.MinMaxCurve(0.06f);
      system.Play();
      return system;
    }

    private ParticleSystem BuildWind(Material material, bool sparse)
    {
      // Offsetting by -CloudHeight puts the wind back at the player's own height.
      ParticleSystem system = BuildSystem(material, "Wind", new Vector3(0f, -CloudHeight, 0f), ParticleSystemRenderMode.Stretch);
      ParticleSystem.MainModule main = system.main;
      main.startLifetime = 1.5f;
      main.startSpeed = 9f;
      main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
      main.maxParticles = sparse ? 40 : 110;
      // Negative gravity, upward velocity and orbital speed make particles spiral upward, and the
      // negative radial value draws them inward.
      main.gravityModifier = -0.25f;
      ParticleSystem.EmissionModule emission = system.emission;
      // The rate stays zero until ApplyWind raises it from opacity.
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
      velocity.radial = new ParticleSystem.MinMaxCurve(-1.8f);
      system.GetComponent<ParticleSystemRenderer>().lengthScale = 3.2f;
      system.Play();
      return system;
    }

    private ParticleSystem BuildMotes(Material material)
    {
      // Motes spawn one unit above the player's position.
      ParticleSystem system = BuildSystem(material, "Motes", new Vector3(0f, -CloudHeight + 1f, 0f), ParticleSystemRenderMode.Billboard);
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

    /// <summary>
    /// BuildSystem holds the setup shared by all three systems and needs root to exist, which the
    /// constructor ensures. World simulation leaves emitted particles in place while the root
    /// follows the player, and playOnAwake is off so each builder calls Play only after its modules
    /// are set.
    /// </summary>
    private ParticleSystem BuildSystem(Material material, string name, Vector3 localPosition, ParticleSystemRenderMode renderMode)
    {
      GameObject child = new GameObject(name);
      child.transform.SetParent(root.transform, false);
      child.transform.localPosition = localPosition;
      ParticleSystem system = child.AddComponent<ParticleSystem>();
      ParticleSystem.MainModule main = system.main;
      main.loop = true;
      main.playOnAwake = false;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.scalingMode = ParticleSystemScalingMode.Hierarchy;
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
      // StopEmitting lets live particles finish instead of clearing them.
      if (system != null)
        system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }
  }

  /// <summary>
  /// Keeps a detached effect root alive for a fixed duration, then destroys it
  /// together with the material it owns.
  /// </summary>
  internal sealed class MjolnirSummonChargeFade : UnityEngine.MonoBehaviour
  {
    private Material material;
    private float duration;
    private float age;

    /// <summary>
    /// Call this right after AddComponent; until then duration is 0, so the first Update destroys
    /// the object.
    /// </summary>
    internal void Initialize(Material ownedMaterial, float fadeDuration)
    {
      material = ownedMaterial;
      duration = fadeDuration;
    }

    private void Update()
    {
      age += Time.deltaTime;
      if (age >= duration)
      {
        Destroy(base.gameObject);
      }
    }

    /// <summary>
    /// Runs on every destruction path, the timer or any other, so the owned material is always
    /// released with the object.
    /// </summary>
    private void OnDestroy()
    {
      if (material != null)
      {
        Destroy(material);
      }
    }
  }
}
