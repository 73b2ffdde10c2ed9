/*
 * Draws a lightning trail on a moving object during recall, made of two short-lived branch arcs,
 * spark bursts and a state light. All of these sit under a child effect root. Update measures
 * speed from the distance moved since the last frame and maps it to 0..1. That value scales arc
 * width, arc rate, spark count and the light. StopAndFade detaches the root to the world, stops
 * emission, releases the light and hands the material to a MjolnirSummonChargeFade that later
 * destroys both. The trail component then destroys itself. OnDestroy also reaches StopAndFade.
 * Until Initialize creates the root, Update does nothing.
 */
using BepInEx;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using ValheimMjolnir.Compatibility;
using System;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirSummonLightningTrail : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is the arc along the path and index 1 is the optional side branch. branchExpires
        /// holds the Time.time at which each arc's width reaches zero.
        /// </summary>
        private readonly LineRenderer[] branchArcs = new LineRenderer[2];
        private readonly float[] branchExpires = new float[2];
        private MjolnirConfig config;
        private GameObject effectRoot;
        private Material material;
        private ParticleSystem sparks;
        private MjolnirHammerLight stateLight;
        private Vector3 previousPosition;
        private float nextArc;
        /// <summary>
        /// Guards against running twice: StopAndFade calls Destroy(this), which later runs
        /// OnDestroy.
        /// </summary>
        private bool stopping;

        internal void Initialize(MjolnirConfig settings)
        {
            config = settings;
            // Seeding with the current position keeps the first frame's measured speed near zero.
            previousPosition = transform.position;
            effectRoot = new GameObject("Jalledex_Mjolnir_SummonLightningTrail");
            // Made a child with local values, so the effects follow the hammer until StopAndFade
            // detaches them.
            effectRoot.transform.SetParent(transform, worldPositionStays:false);
            material = MjolnirEffects.CreateMaterial();
            for (int index = 0; index < branchArcs.Length; index++)
            {
                GameObject branch = new GameObject(string.Format("BranchArc_{0}", index + 1));
                branch.transform.SetParent(effectRoot.transform, worldPositionStays:false);
                LineRenderer line = branch.AddComponent<LineRenderer>();
                line.material = material;
                line.useWorldSpace = true;
                // Four points per arc on Low, six otherwise.
                line.positionCount = settings.Performance.Value == PerformancePreset.Low ? 4 : 6;
                // Zero width keeps the arc invisible until ConfigureBranch sets an expiry time.
                line.widthMultiplier = 0f;
                line.numCapVertices = 2;
                line.startColor = new Color(0.95f, 1f, 1f, 0.9f);
                line.endColor = new Color(0.25f, 0.65f, 1f, 0f);
                branchArcs[index] = line;
            }

            sparks = effectRoot.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = sparks.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.075f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.78f, 1f, 0.9f), Color.white);
            main.maxParticles = settings.Performance.Value == PerformancePreset.Low ? 32 : 72;
            ParticleSystem.EmissionModule emission = sparks.emission;
            // Emission is off, so sparks come only from the Emit bursts in Update.
            emission.enabled = false;
            sparks.GetComponent<ParticleSystemRenderer>().material = material;
            sparks.Play();
            stateLight = MjolnirEffects.CreateStateLight(effectRoot.transform, settings, MjolnirLightPhase.Recall);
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
                // Detaching keeps the effect in place in the world instead of moving, or being
                // destroyed, with this object.
                effectRoot.transform.SetParent(null, worldPositionStays:true);
                if (sparks != null)
                {
                    // StopEmitting lets sparks already emitted live out their lifetime.
                    sparks.Stop(withChildren:true, ParticleSystemStopBehavior.StopEmitting);
                }

                foreach (LineRenderer branch in branchArcs)
                {
                    if (branch != null)
                    {
                        branch.widthMultiplier = 0f;
                    }
                }

                // The light is released before the root is handed to the fade component.
                MjolnirEffects.ReleaseStateLight(stateLight);
                stateLight = null;

                MjolnirSummonChargeFade fade = effectRoot.AddComponent<MjolnirSummonChargeFade>();
                // The fade lasts at least 0.25 s, so a configured 0.1 gives 0.25. From here on the
                // fade component owns the material and destroys it.
                fade.Initialize(material, Mathf.Max(0.25f, config.LightningEffectDuration.Value));
                material = null;
                effectRoot = null;
            }

            Destroy(this);
        }

        private void Update()
        {
            if (stopping || effectRoot == null)
            {
                return;
            }

            Vector3 current = transform.position;
            // The 0.001 floor keeps a zero-length frame from dividing by zero.
            float deltaTime = Mathf.Max(0.001f, Time.deltaTime);
            float speed = Vector3.Distance(current, previousPosition) / deltaTime;
            // Speed is normalized against the larger of 20 and 75% of the configured maximum. A
            // maximum of 40 gives 30, so moving at 15 units/s yields 0.5.
            float speed01 = Mathf.Clamp01(speed / Mathf.Max(20f, config.RecallLongDistanceMaximumSpeed.Value * 0.75f));
            float intensity = config.LightningEffectIntensity.Value;
            float interval;

            for (int index = 0; index < branchArcs.Length; index++)
            {
                if (branchArcs[index] != null)
                {
                    // Falls from 1 to 0 over the 0.12 s after ConfigureBranch, so 0.06 s left
                    // gives half width. An arc that was never configured has expiry 0 and stays at
                    // width 0.
                    float remaining = Mathf.Clamp01((branchExpires[index] - Time.time) / 0.12f);
                    branchArcs[index].widthMultiplier = Mathf.Lerp(0.025f, 0.07f, speed01) * intensity * remaining;
                }
            }
            MjolnirEffects.UpdateStateLight(stateLight, MjolnirLightPhase.Recall, speed01);

            float performanceInterval;
            switch (config.Performance.Value)
            {
                case PerformancePreset.Low: performanceInterval = 0.16f; break;
                case PerformancePreset.Medium: performanceInterval = 0.11f; break;
                default: performanceInterval = 0.075f; break;
            }
            // On Medium the interval is 0.11 / 0.8 ≈ 0.14 s at rest and 0.11 / 1.55 ≈ 0.07 s at
            // full speed.
            interval = performanceInterval / Mathf.Lerp(0.8f, 1.55f, speed01);
            // Needs more than 0.05 units of movement since the last frame, since 0.0025 is 0.05
            // squared.
            if (Time.time >= nextArc && Vector3.SqrMagnitude(current - previousPosition) > 0.0025f)
            {
                nextArc = Time.time + interval;
                // A random direction whose length grows from 0.12 to 0.42 with speed. It pushes
                // the arc ends apart in opposite directions.
                Vector3 normal = UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.12f, 0.42f, speed01);
                ConfigureBranch(
                    branchArcs[0],
                    previousPosition + normal * 0.35f,
                    current - normal * 0.2f,
                    0,
                    speed01);
                // The side branch never appears on Low. Otherwise it appears on about 55% of arc
                // events.
                if (config.Performance.Value != PerformancePreset.Low &&
                    UnityEngine.Random.value < 0.55f)
                {
                    ConfigureBranch(
                        branchArcs[1],
                        current,
                        current + normal + UnityEngine.Random.insideUnitSphere * 0.18f,
                        1,
                        speed01);
                }

                // At speed01 0.5 and intensity 1, Lerp gives 3 sparks. The result is clamped to
                // 1..8.
                int burstCount = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, 5f, speed01) * intensity), 1, 8);
                sparks?.Emit(burstCount);
            }
            // Updated every frame, including frames with no arc, so speed always reflects the last
            // frame only.
            previousPosition = current;
        }

        /// <summary>
        /// Update passes speed01 as intensity, so faster movement gives a more jagged arc.
        /// </summary>
        private void ConfigureBranch(LineRenderer line, Vector3 start, Vector3 end, int index, float intensity)
        {
            Vector3 delta = end - start;
            // A near-zero span falls back to forward, so normalizing never yields a zero axis.
            Vector3 axis = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector3.forward;
            // Uses world right instead of up when the axis is nearly vertical, so the cross
            // product stays well defined.
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
            for (int point = 0; point < line.positionCount; point++)
            {
                // With four points, t is 0, 1/3, 2/3 and 1. sin(t·π) is zero at both ends, so the
                // endpoints stay fixed and the jitter peaks mid-span.
                float t = point / (float)(line.positionCount - 1);
                float envelope = Mathf.Sin(t * Mathf.PI);
                // The sideways jitter is at most ±0.16, scaled by 0.55 to 1.2 with intensity.
                Vector3 offset = side * UnityEngine.Random.Range(-0.16f, 0.16f) * envelope * Mathf.Lerp(0.55f, 1.2f, intensity);
                line.SetPosition(point, Vector3.Lerp(start, end, t) + offset);
            }

            // Update shrinks the arc's width to zero over these 0.12 s.
            branchExpires[index] = Time.time + 0.12f;
        }

        private void OnDestroy()
        {
            // Runs the same teardown when the component is destroyed without StopAndFade having
            // been called.
            if (!stopping)
            {
                StopAndFade();
            }
        }
    }

    /// <summary>
    /// A timer that destroys its GameObject once duration has passed, and destroys the material
    /// handed to it when that happens.
    /// </summary>
    internal sealed class MjolnirSummonChargeFade : MonoBehaviour
    {
        private float age;
        private float duration;
        private Material material;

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
                // Destroying the effect root also removes the branch arcs, sparks and anything
                // else below it.
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (material != null)
            {
                // The material is shared by both arcs and the spark renderer, so it is destroyed
                // once, here.
                Destroy(material);
            }
        }
    }
}
