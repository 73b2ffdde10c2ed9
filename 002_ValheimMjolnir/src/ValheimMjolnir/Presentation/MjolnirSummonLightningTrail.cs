/*
 * Draws electricity behind a hammer being recalled. Initialize builds a root under the hammer with
 * two line arcs and a spark system sharing one material, plus a state light. Every frame, Update
 * estimates speed from how far the hammer moved, fades the arcs, and at a speed-dependent interval
 * redraws the arcs and emits a spark burst. StopAndFade detaches the root to world space, hands
 * the material to a MjolnirSummonChargeFade timer and removes this component. OnDestroy sends an
 * unplanned destruction through the same path.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// Electricity trailing a recalled hammer: jagged arcs between its previous
  /// and current position (sometimes with a forked branch), a burst of sparks
  /// and a state light. Everything is parented to the hammer during travel,
  /// then detached to the world and cleaned up after a short delay.
  /// </summary>
  internal sealed class MjolnirSummonLightningTrail : MonoBehaviour
  {
    /// <summary>
    /// Index 0 is the trailing arc and index 1 the optional fork; branchExpires holds, per arc, the
    /// time its width fades to zero.
    /// </summary>
    private readonly LineRenderer[] branchArcs = new LineRenderer[2];
    private readonly float[] branchExpires = new float[2];
    private MjolnirConfig config;
    private GameObject effectRoot;
    private Material material;
    private ParticleSystem sparks;
    private MjolnirHammerLight stateLight;
    /// <summary>
    /// Last frame's hammer position, used for speed and as the trailing arc's start.
    /// </summary>
    private Vector3 previousPosition;
    private float nextArc;
    /// <summary>
    /// Makes StopAndFade run once and stops Update.
    /// </summary>
    private bool stopping;

    internal void Initialize(MjolnirConfig settings)
    {
      config = settings;
      // Seeded with the current position so the first frame measures zero speed rather than a
      // jump.
      previousPosition = transform.position;
      effectRoot = new GameObject("Jalledex_Mjolnir_SummonLightningTrail");
      // Child of the hammer so the arcs and sparks travel with it all recall.
      // StopAndFade reparents this root to world space (preserving its final
      // world pose) once the recall lands.
      effectRoot.transform.SetParent(transform, false);
      material = MjolnirEffects.CreateMaterial();

      for (int i = 0; i < branchArcs.Length; i++)
      {
        GameObject child = new GameObject($"BranchArc_{i + 1}");
        child.transform.SetParent(effectRoot.transform, false);
        LineRenderer arc = child.AddComponent<LineRenderer>();
        arc.material = material;
        arc.useWorldSpace = true;
        // Four points on Low, six otherwise; ConfigureBranch relies on at least two.
        arc.positionCount = settings.Performance.Value == PerformancePreset.Low ? 4 : 6;
        // Arcs stay invisible until ConfigureBranch sets an expiry; Update recomputes the width
        // every frame.
        arc.widthMultiplier = 0f;
        arc.numCapVertices = 2;
        arc.startColor = new Color(0.95f, 1f, 1f, 0.9f);
        arc.endColor = new Color(0.25f, 0.65f, 1f, 0f);
        branchArcs[i] = arc;
      }

      sparks = effectRoot.AddComponent<ParticleSystem>();
      ParticleSystem.MainModule main = sparks.main;
      main.playOnAwake = false;
      main.loop = false;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
      main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 2.2f);
      main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.075f);
      main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.78f, 1f, 0.9f), new Color(1f, 1f, 1f, 1f));
      main.maxParticles = settings.Performance.Value == PerformancePreset.Low ? 32 : 72;
      ParticleSystem.EmissionModule emission = sparks.emission;
      // With emission off, sparks come only from the explicit Emit bursts in Update.
      emission.enabled = false;
      sparks.GetComponent<ParticleSystemRenderer>().material = material;
      sparks.Play();

      stateLight = MjolnirEffects.CreateStateLight(effectRoot.transform, settings, MjolnirLightPhase.Recalling);
    }

    internal void StopAndFade()
    {
      if (stopping)
      {
        return;
      }
      stopping = true;
      if (effectRoot != null)
      {
        // True keeps the root's final world pose when it leaves the hammer.
        effectRoot.transform.SetParent(null, true);
        if (sparks != null)
        {
          sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        foreach (LineRenderer branchArc in branchArcs)
        {
          if (branchArc != null)
          {
            branchArc.widthMultiplier = 0f;
          }
        }
        MjolnirEffects.ReleaseStateLight(stateLight);
        stateLight = null;
        // The fade takes over the material and keeps the root for at least 0.25 s; the fields are
        // then cleared so this component no longer refers to them.
        effectRoot.AddComponent<MjolnirSummonChargeFade>()
          .Initialize(material, Mathf.Max(0.25f, config.LightningEffectDuration.Value));
        material = null;
        effectRoot = null;
      }
      // Removes only this component; its OnDestroy sees stopping and does nothing.
      Destroy(this);
    }

    private void Update()
    {
      if (stopping || effectRoot == null)
      {
        return;
      }

      Vector3 hammerPosition = transform.position;
      // The lower bound keeps the speed division finite on a zero-length frame.
      float deltaTime = Mathf.Max(0.001f, Time.deltaTime);
      // The reference speed is 0.75 of the configured long-recall maximum, but never under 20.
      // With a maximum of 40 the reference is 30, so moving 0.5 units in 0.016 s (31.25 per
      // second) clamps to 1.
      float speedNormalized = Mathf.Clamp01((Vector3.Distance(hammerPosition, previousPosition) / deltaTime) / Mathf.Max(20f, config.RecallLongDistanceMaximumSpeed.Value * 0.75f));
      float intensity = config.LightningEffectIntensity.Value;

      for (int i = 0; i < branchArcs.Length; i++)
      {
        if (branchArcs[i] != null)
        {
          // Equals 1 when an arc is redrawn and falls linearly to 0 over the next 0.12 s. At zero
          // speed and intensity 1, a fresh arc is 0.025 wide.
          float fade = Mathf.Clamp01((branchExpires[i] - Time.time) / 0.12f);
          branchArcs[i].widthMultiplier = Mathf.Lerp(0.025f, 0.07f, speedNormalized) * intensity * fade;
        }
      }

      MjolnirEffects.UpdateStateLight(stateLight, MjolnirLightPhase.Recalling, speedNormalized);

      float baseInterval;
      switch (config.Performance.Value)
      {
        case PerformancePreset.Low:
          baseInterval = 0.16f;
          break;
        case PerformancePreset.Medium:
          baseInterval = 0.11f;
          break;
        default:
          baseInterval = 0.075f;
          break;
      }

      // Arc cadence quickens as the hammer moves faster.
      float interval = baseInterval / Mathf.Lerp(0.8f, 1.55f, speedNormalized);
      // Arcs are drawn only when the hammer moved more than 0.05 units this frame.
      if (Time.time >= nextArc && Vector3.SqrMagnitude(hammerPosition - previousPosition) > 0.0025f)
      {
        nextArc = Time.time + interval;
        Vector3 baseOffset = UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.12f, 0.42f, speedNormalized);
        // The offset is applied with opposite signs at the two ends, so the arc slants across the
        // hammer's path instead of lying on it.
        ConfigureBranch(branchArcs[0], previousPosition + baseOffset * 0.35f, hammerPosition - baseOffset * 0.2f, 0, speedNormalized);
        if (config.Performance.Value != PerformancePreset.Low && UnityEngine.Random.value < 0.55f)
        {
          // Off the Low preset, 55% of redraws add a fork from the hammer outward along the same
          // offset.
          ConfigureBranch(branchArcs[1], hammerPosition, hammerPosition + baseOffset + UnityEngine.Random.insideUnitSphere * 0.18f, 1, speedNormalized);
        }
        // Full speed at intensity 1 emits 5 sparks; intensity 2 would give 10, capped to 8; never
        // fewer than 1.
        int burst = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, 5f, speedNormalized) * intensity), 1, 8);
        sparks?.Emit(burst);
      }

      // Updated last, so the speed and arc start always refer to the previous frame.
      previousPosition = hammerPosition;
    }

    /// <summary>
    /// The last parameter receives the normalized speed from Update.
    /// </summary>
    private void ConfigureBranch(LineRenderer line, Vector3 start, Vector3 end, int index, float intensity)
    {
      Vector3 segment = end - start;
      Vector3 alongBolt = segment.sqrMagnitude > 0.0001f ? segment.normalized : Vector3.forward;
      // Crosses with up, or with right when the bolt is within about 25 degrees of vertical, so
      // the side axis never collapses to zero.
      Vector3 sideAxis = Vector3.Cross(alongBolt, Mathf.Abs(Vector3.Dot(alongBolt, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
      for (int i = 0; i < line.positionCount; i++)
      {
        float normalized = (float)i / (float)(line.positionCount - 1);
        // Peaks mid-bolt, fading to zero at both ends.
        float jitter = Mathf.Sin(normalized * Mathf.PI);
        // At the midpoint the sideways offset reaches ±0.192 at full speed and ±0.088 at rest.
        Vector3 offset = sideAxis * UnityEngine.Random.Range(-0.16f, 0.16f) * jitter * Mathf.Lerp(0.55f, 1.2f, intensity);
        line.SetPosition(i, Vector3.Lerp(start, end, normalized) + offset);
      }
      // Each branch shows a fresh, short-lived zig for a moment before going dark.
      branchExpires[index] = Time.time + 0.12f;
    }

    /// <summary>
    /// Routes destruction without a prior StopAndFade through the same detach-and-fade cleanup.
    /// </summary>
    private void OnDestroy()
    {
      if (!stopping)
      {
        StopAndFade();
      }
    }
  }
}
