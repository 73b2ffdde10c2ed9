/*
 * Draws a shimmering heat haze along lightning bolts by borrowing the game's heat-distortion
 * particle prefab and emitting its particles by hand. Emit is the entry point. It lazily builds
 * one persistent, scene-bound particle system through EnsurePersistentSystem, resamples the bolt's
 * polyline into evenly spaced positions in a shared buffer, then emits one particle per position.
 * Particle count, size and strength drop as the local player gets farther away, as measured by
 * DistanceFalloff. All state is static and tied to the current ZNetScene: a scene change or
 * Dispose tears it down, and a failed setup waits five seconds before retrying.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>Reuses Valheim's own Ashlands heat-distortion asset to shimmer along lightning bolts.</summary>
    internal static class MjolnirLightningDistortion
    {
        private const string HeatDistortionPrefabName = "vfx_Ashlands_HeatDistortion";
        private const string HeatDistortionMaterialName = "heathaze_distortion";
        /// <summary>
        /// Caps the particles per bolt, sizes ChainBuffer, and through ConfigureSystem also caps
        /// the live particles of the one system that every bolt shares.
        /// </summary>
        private const int MaximumParticlesPerBolt = 32;
        private const int MinimumParticlesPerBolt = 10;
        /// <summary>
        /// DistanceFalloff maps distances from 12 to 50 onto 0..1, so anything closer than 12 gets
        /// full detail and anything beyond 50 gets minimum detail.
        /// </summary>
        private const float FullDetailDistance = 12f;
        private const float MinimumDetailDistance = 50f;
        /// <summary>
        /// Far bolts have their strength multiplier capped at this value, while near bolts keep the
        /// multiplier they were given.
        /// </summary>
        private const float MinimumStrengthMultiplier = 1f;

        /// <summary>
        /// Scratch space written by BuildOverlappingChain and read by EmitChain within one Emit
        /// call; the particle budget never exceeds its length.
        /// </summary>
        private static readonly Vector3[] ChainBuffer = new Vector3[MaximumParticlesPerBolt];

        private static GameObject distortionRoot;
        private static ParticleSystem distortionParticles;
        /// <summary>
        /// The ZNetScene the cached system was built for; a different instance makes
        /// EnsurePersistentSystem rebuild everything.
        /// </summary>
        private static ZNetScene prefabScene;
        private static GameObject cachedPrefab;
        /// <summary>
        /// Set after one lookup per scene, so a missing prefab is not searched for again, including
        /// the scan over all objects, until the scene changes or Dispose runs.
        /// </summary>
        private static bool prefabSearchComplete;
        /// <summary>
        /// Unscaled time before which Emit does nothing; it is pushed five seconds ahead after a
        /// failed setup so the lookup is not repeated for every bolt.
        /// </summary>
        private static float nextMaterialProbeAt;

        /// <summary>
        /// Expects points to hold at least pointCount positions in order along the bolt, and fewer
        /// than two draws nothing. A positive configuredLifetime overrides duration, scale drives
        /// particle size and opacity, and strengthMultiplier scales opacity near the player.
        /// </summary>
        internal static void Emit(Vector3[] points, int pointCount, float scale, float duration, float strengthMultiplier, float configuredLifetime)
        {
            // A Null graphics device means nothing is rendered, as on a headless server, so no
            // particle system is ever created there.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || pointCount < 2)
                return;

            if (Time.unscaledTime < nextMaterialProbeAt)
                return;
            if (!EnsurePersistentSystem())
            {
                // Covers a missing scene or prefab; the material check in EnsurePersistentSystem
                // sets the same backoff itself.
                nextMaterialProbeAt = Time.unscaledTime + 5f;
                return;
            }

            float distanceFalloff = DistanceFalloff(points, pointCount);
            // Example: a falloff of 0.5, with the nearest point about 31 away, gives
            // round(lerp(32, 10, 0.5)) = 21 particles.
            int particleBudget = Mathf.RoundToInt(Mathf.Lerp(MaximumParticlesPerBolt, MinimumParticlesPerBolt, distanceFalloff));
            int chainCount = BuildOverlappingChain(points, pointCount, scale, particleBudget, distanceFalloff, out float particleSize);
            if (chainCount == 0 || distortionParticles == null)
                return;

            // A positive configured lifetime is clamped to 0.05..5 seconds; otherwise the bolt's
            // own duration is used, never below 0.05.
            float lifetime = configuredLifetime > 0f ? Mathf.Clamp(configuredLifetime, 0.05f, 5f) : Mathf.Max(0.05f, duration);
            // Scales from 0.35 to 2.4 map onto 0..1, clamped outside that range.
            float scaleStrength = Mathf.InverseLerp(0.35f, 2.4f, scale);
            float safeStrength = Mathf.Min(strengthMultiplier, MinimumStrengthMultiplier);
            // Example: a strength of 1.5 stays 1.5 at falloff 0 and drops to min(1.5, 1) = 1 at
            // falloff 1; strengths at or below 1 are unchanged at any distance.
            float effectiveStrength = Mathf.Lerp(strengthMultiplier, safeStrength, distanceFalloff);
            // Example: scale 2.4 with effective strength 1.5 gives 0.8 × 1.5 = 1.2, clamped to 1,
            // while effective strength 1 gives 0.8.
            float opacity = Mathf.Clamp01(Mathf.Lerp(0.55f, 0.8f, scaleStrength) * effectiveStrength);

            // ConfigureSystem disables emission, so playing only keeps the system simulating; the
            // particles themselves come from EmitChain.
            distortionParticles.Play(true);
            EmitChain(distortionParticles, chainCount, particleSize, lifetime, opacity);
        }

        /// <summary>
        /// Also clears the backoff, so the next Emit after disposal tries to build the system at
        /// once.
        /// </summary>
        internal static void Dispose()
        {
            if (distortionRoot != null)
                UnityEngine.Object.Destroy(distortionRoot);
            distortionRoot = null;
            distortionParticles = null;
            prefabScene = null;
            cachedPrefab = null;
            prefabSearchComplete = false;
            nextMaterialProbeAt = 0f;
        }

        /// <summary>
        /// Resamples the polyline at equal arc-length steps into ChainBuffer and returns how many
        /// positions it wrote, choosing a particle size large enough for neighbours to overlap. The
        /// first and last positions are exactly the polyline's endpoints. A total length under 0.1
        /// returns 0 with size 0.
        /// </summary>
        private static int BuildOverlappingChain(
            Vector3[] points,
            int pointCount,
            float scale,
            int particleBudget,
            float distanceFalloff,
            out float particleSize)
        {
            float length = 0f;
            for (int index = 1; index < pointCount; index++)
                length += Vector3.Distance(points[index - 1], points[index]);
            if (length < 0.1f)
            {
                particleSize = 0f;
                return 0;
            }

            float sizeStrength = Mathf.InverseLerp(0.35f, 2.4f, scale);
            float nearSize = Mathf.Lerp(2.2f, 4.8f, sizeStrength);
            // Spacing is half a particle, so near-size particles overlap by half whenever the
            // budget allows.
            float maximumSpacing = nearSize * 0.5f;
            // Example: scale 0.35 gives nearSize 2.2 and spacing 1.1, so a bolt 60 long wants
            // ceil(54.5) + 1 = 56 positions, clamped to a budget of 32.
            int desiredCount = Mathf.Clamp(Mathf.CeilToInt(length / maximumSpacing) + 1, 2, particleBudget);
            // Twice the actual spacing, so particles still touch when the budget spreads them
            // wider; continuing the example, 60 / 31 × 2 ≈ 3.87.
            float farSize = Mathf.Max(nearSize, length / Mathf.Max(1, desiredCount - 1) * 2f);
            // At falloff 0 the overlapping far size is used, and at falloff 1 the smaller near
            // size.
            particleSize = Mathf.Lerp(farSize, nearSize, distanceFalloff);

            float consumed = 0f;
            int segment = 1;
            ChainBuffer[0] = points[0];
            for (int index = 1; index < desiredCount - 1; index++)
            {
                float targetDistance = length * index / (desiredCount - 1f);
                // Advances segment until the cumulative length passes targetDistance. Because
                // consumed holds the length before segment, each segment is walked once across all
                // positions.
                while (segment < pointCount && consumed + Vector3.Distance(points[segment - 1], points[segment]) < targetDistance)
                {
                    consumed += Vector3.Distance(points[segment - 1], points[segment]);
                    segment++;
                }
                float segmentLength = Vector3.Distance(points[segment - 1], points[segment]);
                // Fraction of the way along the current segment; a zero-length segment yields its
                // start point instead of dividing by zero.
                float local = segmentLength > 0.001f ? (targetDistance - consumed) / segmentLength : 0f;
                ChainBuffer[index] = Vector3.Lerp(points[segment - 1], points[segment], local);
            }
            // Pinned to the last point rather than interpolated, so rounding cannot leave the end
            // of the bolt uncovered.
            ChainBuffer[desiredCount - 1] = points[pointCount - 1];
            return desiredCount;
        }

        /// <summary>
        /// Returns 0 when the bolt is within 12 of the local player, 1 beyond 50, and a linear
        /// value in between. With no local player it returns 0, which means full detail.
        /// </summary>
        private static float DistanceFalloff(Vector3[] points, int pointCount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player) return 0f;

            Vector3 playerPosition = player.GetCenterPoint();
            float nearestSquared = float.MaxValue;
            for (int index = 0; index < pointCount; index++)
                nearestSquared = Mathf.Min(nearestSquared, (points[index] - playerPosition).sqrMagnitude);
            float pathDistance = Mathf.Sqrt(nearestSquared);
            MjolnirActiveRegistry registry = MjolnirActiveRegistry.Current;
            if (registry != null && registry.TryGetWorldSnapshot(out MjolnirWorldSnapshot snapshot))
                pathDistance = Mathf.Max(pathDistance, Vector3.Distance(snapshot.Position, playerPosition));
            return Mathf.InverseLerp(FullDetailDistance, MinimumDetailDistance, pathDistance);
        }

        /// <summary>
        /// Turns the borrowed prefab into a manual emitter: no looping or auto play, world-space
        /// particles that stay where they were emitted, and an alpha fade from full to zero over
        /// each particle's life.
        /// </summary>
        private static void ConfigureSystem(ParticleSystem[] systems, ParticleSystem particles)
        {
            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.stopAction = ParticleSystemStopAction.None;
            main.startSpeed = (ParticleSystem.MinMaxCurve)0f;
            main.maxParticles = MaximumParticlesPerBolt;

            // Every system in the prefab, not just the distortion one, is silenced and cleared, so
            // nothing the prefab defines plays on its own.
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            ParticleSystem.ShapeModule shape = particles.shape;
            // Positions come from EmitParams, so the shape module's spawn offsets are switched
            // off.
            shape.enabled = false;

            var colour = new Gradient();
            colour.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule over = particles.colorOverLifetime;
            over.enabled = true;
            over.color = new ParticleSystem.MinMaxGradient(colour);
        }

        /// <summary>
        /// Emits one particle per chain position with ±10% size jitter and a random roll so
        /// overlapping sprites don't look identical. Strength becomes the start alpha, which the
        /// colour-over-lifetime gradient then fades out.
        /// </summary>
        private static void EmitChain(ParticleSystem particles, int chainCount, float particleSize, float lifetime, float strength)
        {
            for (int index = 0; index < chainCount; index++)
            {
                Vector3 particlePosition = ChainBuffer[index];
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = particlePosition,
                    startLifetime = lifetime,
                    startSize = particleSize * UnityEngine.Random.Range(0.9f, 1.1f),
                    startColor = new Color(1f, 1f, 1f, strength),
                    rotation3D = new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 360f))
                }, 1);
            }
        }

        /// <summary>
        /// Returns true once a usable distortion system exists for the current ZNetScene, building
        /// it on first use. Returns false when there is no scene, no prefab, or no particle system
        /// carrying the heat-haze material.
        /// </summary>
        private static bool EnsurePersistentSystem()
        {
            ZNetScene currentScene = ZNetScene.instance;
            if (currentScene == null) return false;
            // A new scene instance invalidates the old root and cached prefab, so both are dropped
            // and looked up again.
            if (prefabScene != currentScene)
            {
                if (distortionRoot != null)
                    UnityEngine.Object.Destroy(distortionRoot);
                distortionRoot = null;
                distortionParticles = null;
                prefabScene = currentScene;
                cachedPrefab = null;
                prefabSearchComplete = false;
            }
            if (distortionParticles != null) return true;

            if (!prefabSearchComplete)
            {
                cachedPrefab = currentScene.GetPrefab(HeatDistortionPrefabName);
                if (cachedPrefab == null)
                {
                    // Fallback scan over every loaded GameObject. Objects that belong to a scene
                    // are skipped, so only prefab assets with the exact name match.
                    foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>())
                    {
                        if (candidate == null || candidate.scene.IsValid()) continue;
                        if (!string.Equals(candidate.name, HeatDistortionPrefabName, StringComparison.Ordinal)) continue;
                        cachedPrefab = candidate;
                        break;
                    }
                }
                prefabSearchComplete = true;
            }
            if (cachedPrefab == null) return false;

            distortionRoot = new GameObject("Jalledex_Mjolnir_LightningDistortion");
            distortionRoot.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(cachedPrefab, distortionRoot.transform, false);
            instance.name = "Jalledex_Mjolnir_LightningDistortionPrefab";
            MjolnirEffects.SanitizeLocalPresentationInstance(instance);
            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            distortionParticles = FindDistortionSystem(systems);
            if (distortionParticles == null)
            {
                UnityEngine.Object.Destroy(distortionRoot);
                distortionRoot = null;
                // Without this backoff, a prefab lacking the material would be instantiated and
                // destroyed again for every bolt.
                nextMaterialProbeAt = Time.unscaledTime + 5f;
                return false;
            }

            // Instantiating while the root is inactive prevents Awake/OnEnable from beginning a
            // spawn or loop. We configure and empty the system before making it visible.
            ConfigureSystem(systems, distortionParticles);
            distortionRoot.SetActive(true);
            distortionParticles.Play();
            return true;
        }

        /// <summary>
        /// Picks the first system whose renderer's shared material name starts with the heat-haze
        /// name, ignoring case, so suffixes added to the material name still match.
        /// </summary>
        private static ParticleSystem FindDistortionSystem(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
            {
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                Material material = renderer != null ? renderer.sharedMaterial : null;
                if (material != null && material.name.StartsWith(HeatDistortionMaterialName, StringComparison.OrdinalIgnoreCase))
                    return system;
            }
            return null;
        }

    }

    /// <summary>Self-destructs copied Valheim presentation after its authored lifetime.</summary>
    internal sealed class MjolnirLightningDistortionLifetime : MonoBehaviour
    {
        private float expiresAt;

        /// <summary>
        /// Must be called right after the component is added: until then expiresAt is 0, and the
        /// first Update destroys the object.
        /// </summary>
        internal void Initialize(float lifetime)
        {
            // Based on unscaled time, so pausing or slowing the game does not delay destruction,
            // which comes 0.1 seconds after the lifetime ends.
            expiresAt = Time.unscaledTime + lifetime + 0.1f;
        }

        private void Update()
        {
            if (Time.unscaledTime >= expiresAt)
                Destroy(gameObject);
        }
    }
}
