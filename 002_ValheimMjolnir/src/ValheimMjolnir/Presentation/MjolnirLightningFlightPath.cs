/*
 * Keeps a time-stamped ring buffer of up to 96 positions sampled from a moving host. It draws them
 * as two view-aligned lines, a narrow core and a wider glow, that wobble with Perlin noise. Attach
 * builds the component once, and the owner calls Begin, Sample and StopEmitting to start, extend
 * and end the path. LateUpdate drops points older than the configured lifetime and rebuilds both
 * lines every frame. Once emitting stops, the path fades with the age of its newest point, and the
 * component disables itself when no points are left.
 */
using ValheimMjolnir.Configuration;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>Draws a fading, noise-displaced sky path behind a moving point.</summary>
    internal sealed class MjolnirLightningFlightPath : MonoBehaviour
    {
        #region Random-constant groups

        private static readonly Color CoreOld = new Color(0.35f, 0.7f, 1f, 0f);
        private static readonly Color CoreNew = new Color(0.96f, 1f, 1f, 1f);
        private static readonly Color GlowOld = new Color(0.04f, 0.3f, 0.9f, 0f);
        private static readonly Color GlowNew = new Color(0.18f, 0.68f, 1f, 0.62f);

        /// <summary>
        /// Ring buffer capacity; once it is full, Add drops the oldest point.
        /// </summary>
        private const int MaximumPoints = 96;
        /// <summary>
        /// Caps the points one Sample call adds, so a long move adds at most 8 points spread along
        /// it.
        /// </summary>
        private const int MaximumSamplesPerFrame = 8;
        private const float SampleSpacing = 0.24f;
        /// <summary>
        /// A move longer than this between samples restarts the path instead of bridging the gap.
        /// </summary>
        private const float TeleportDistance = 24f;
        private const float NoiseSpeed = 5.5f;

        #endregion Random-constant groups

        /// <summary>
        /// positions and times form a ring in which logical index 0 sits at oldest, and Index maps
        /// logical indices to real slots.
        /// </summary>
        private readonly Vector3[] positions = new Vector3[MaximumPoints];
        private readonly float[] times = new float[MaximumPoints];

        private MjolnirConfig config;
        private LineRenderer core;
        private LineRenderer glow;
        private int oldest;
        private int count;
        /// <summary>
        /// Random per-path offset into the Perlin noise, so different paths wobble differently.
        /// </summary>
        private float seed;
        private bool emitting;
        private bool built;

        /// <summary>
        /// Reuses an existing component on the host, so repeated calls only refresh the config.
        /// </summary>
        internal static MjolnirLightningFlightPath Attach(GameObject host, MjolnirConfig settings)
        {
            MjolnirLightningFlightPath path = host.GetComponent<MjolnirLightningFlightPath>() ?? host.AddComponent<MjolnirLightningFlightPath>();
            path.Build(settings);
            return path;
        }

        private void Build(MjolnirConfig settings)
        {
            config = settings;
            // Later calls only update the config; the line renderers and the seed are created
            // once.
            if (built) return;
            built = true;
            seed = UnityEngine.Random.Range(1f, 9000f);

            // Width multiplier along the line: near zero at the oldest end, which is position 0,
            // rising unevenly to full width at the newest end.
            var taper = new AnimationCurve(
                new Keyframe(0f, 0.015f),
                new Keyframe(0.14f, 0.08f),
                new Keyframe(0.31f, 0.20f),
                new Keyframe(0.46f, 0.14f),
                new Keyframe(0.63f, 0.42f),
                new Keyframe(0.78f, 0.33f),
                new Keyframe(0.9f, 0.72f),
                new Keyframe(1f, 1f));

            core = Configure(gameObject, "SkyPathCore", taper, 2);
            var glowHost = new GameObject("Jalledex_Mjolnir_SkyPathGlow");
            glowHost.transform.SetParent(transform, false);
            glow = Configure(glowHost, "SkyPathGlow", taper, 1);
            Hide();
        }

        private static LineRenderer Configure(GameObject host, string name, AnimationCurve taper, int sortingOrder)
        {
            // The core line lives on the host that carries this component, so that host keeps its
            // name; only the separate glow host is renamed.
            if (host.name != name && host.GetComponent<MjolnirLightningFlightPath>() == null)
                host.name = name;
            LineRenderer line = host.AddComponent<LineRenderer>();
            line.sharedMaterial = MjolnirLightningTrail.FlightPathMaterial();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 0;
            line.numCornerVertices = 1;

            // This cached path is decorative and must remain independent of scene lighting.
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            line.widthCurve = taper;
            line.sortingOrder = sortingOrder;
            line.positionCount = 0;
            return line;
        }

        /// <summary>
        /// Restarts with a single point at the current time. One point is not drawn, because
        /// LateUpdate needs two.
        /// </summary>
        internal void Begin(Vector3 position)
        {
            oldest = 0;
            count = 1;
            positions[0] = position;
            times[0] = Time.time;
            emitting = true;
            enabled = true;
            Hide();
        }

        internal void StopEmitting()
        {
            emitting = false;
            // Stays enabled while points remain, so LateUpdate can fade them out before disabling
            // itself.
            enabled = count > 0;
        }

        internal void Sample(Vector3 position)
        {
            // Sampling while not emitting, or with an empty buffer, starts a new path.
            if (!emitting || count <= 0)
            {
                Begin(position);
                return;
            }

            int newest = Index(count - 1);
            Vector3 previous = positions[newest];
            float distance = Vector3.Distance(previous, position);
            if (distance > TeleportDistance)
            {
                // A sudden jump means a scene, timing, or host discontinuity.
                // Restart cleanly instead of drawing through the gap.
                Begin(position);
                return;
            }

            // While the new position is within one spacing of the point before the newest, the
            // newest point is moved instead of adding one, keeping points about 0.24 apart. A lone
            // point always gets a second one, so a fresh trail shows even when moving slowly.
            if (count > 1 && Vector3.Distance(positions[Index(count - 2)], position) < SampleSpacing)
            {
                positions[newest] = position;
                times[newest] = Time.time;
                return;
            }

            // Example: a move of 1.0 gives floor(4.17) = 4 points about 0.25 apart, while a move
            // of 5 would give 20, capped to 8 points 0.625 apart.
            int steps = Mathf.Clamp(Mathf.FloorToInt(distance / SampleSpacing), 1, MaximumSamplesPerFrame);
            float startTime = times[newest];
            float endTime = Time.time;
            for (int step = 1; step <= steps; step++)
            {
                float t = step / (float)steps;
                // Times are interpolated from the newest point's time to now, so the added points
                // expire in order.
                Add(Vector3.Lerp(previous, position, t), Mathf.Lerp(startTime, endTime, t));
            }
        }

        private void LateUpdate()
        {
            if (count <= 0)
            {
                Hide();
                // Keeps running while emitting, so the path can start drawing as soon as Sample
                // adds points.
                enabled = emitting;
                return;
            }

            float now = Time.time;
            float lifetime = Mathf.Max(0.05f, config.LightningTrailSkyPathLifetime.Value);
            // Expires points from the oldest end; since points are added in time order, the first
            // unexpired point ends the loop.
            while (count > 0 && now - times[oldest] > lifetime)
            {
                oldest = (oldest + 1) % MaximumPoints;
                count--;
            }
            if (count < 2)
            {
                Hide();
                enabled = emitting || count > 0;
                return;
            }

            core.positionCount = count;
            glow.positionCount = count;
            float noiseAmplitude = Mathf.Max(0f, config.LightningTrailSkyPathNoiseAmplitude.Value);
            float noiseTime = now * NoiseSpeed;
            for (int logical = 0; logical < count; logical++)
            {
                int real = Index(logical);
                // The tangent is a central difference. End points use their single neighbour, and
                // a degenerate tangent falls back to forward.
                Vector3 behind = positions[Index(Mathf.Max(0, logical - 1))];
                Vector3 ahead = positions[Index(Mathf.Min(count - 1, logical + 1))];
                Vector3 tangent = ahead - behind;
                if (tangent.sqrMagnitude < 0.000001f) tangent = Vector3.forward;
                tangent.Normalize();
                // The helper axis switches to right when the tangent is nearly vertical, so the
                // cross product never collapses to zero.
                Vector3 right = Vector3.Cross(tangent, Mathf.Abs(tangent.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(tangent, right).normalized;
                // Sine of progress along the path: 0 at both ends and 1 in the middle, so the
                // endpoints stay on the sampled path.
                float taperedNoise = Mathf.Sin(logical / (float)(count - 1) * Mathf.PI);
                // Perlin values are mapped to about -1..1. Separate offsets and speeds decorrelate
                // the two axes, and noiseTime animates the wobble.
                float x = (Mathf.PerlinNoise(seed + logical * 0.31f, noiseTime) - 0.5f) * 2f;
                float y = (Mathf.PerlinNoise(seed + 97f + logical * 0.37f, noiseTime * 0.83f) - 0.5f) * 2f;
                Vector3 displaced = positions[real] + (right * x + up * y) * noiseAmplitude * taperedNoise;
                core.SetPosition(logical, displaced);
                glow.SetPosition(logical, displaced);
            }

            // Full while emitting, then falling with the newest point's age: a lifetime of 0.5 and
            // a newest point 0.25 old give 0.5.
            float fade = emitting ? 1f : Mathf.Clamp01(1f - (now - times[Index(count - 1)]) / lifetime);
            float intensity = Mathf.Clamp(config.LightningTrailIntensity.Value, 0.1f, 2f);
            core.widthMultiplier = config.LightningTrailSkyPathCoreWidth.Value * intensity;
            // The glow is kept at least 1.5 times the core width, so core 0.1 and glow 0.12 give a
            // glow width of 0.15.
            glow.widthMultiplier = Mathf.Max(config.LightningTrailSkyPathGlowWidth.Value, config.LightningTrailSkyPathCoreWidth.Value * 1.5f) * intensity;
            Tint(core, CoreOld, CoreNew, fade);
            // Glow intensity can reach 3, but Tint clamps the resulting opacity to 1.
            Tint(glow, GlowOld, GlowNew, fade * Mathf.Clamp(config.LightningTrailGlowIntensity.Value, 0f, 3f));
            core.enabled = true;
            glow.enabled = true;
        }

        private void Add(Vector3 position, float time)
        {
            if (count == MaximumPoints)
            {
                oldest = (oldest + 1) % MaximumPoints;
                count--;
            }
            int real = Index(count);
            positions[real] = position;
            times[real] = time;
            count++;
        }

        private int Index(int logicalIndex)
        {
            return (oldest + logicalIndex) % MaximumPoints;
        }

        /// <summary>
        /// The line starts at the oldest point, so oldColor tints the tail and newColor the head;
        /// both alphas are scaled by the clamped opacity.
        /// </summary>
        private static void Tint(LineRenderer line, Color oldColor, Color newColor, float opacity)
        {
            Color start = oldColor;
            Color end = newColor;
            start.a *= Mathf.Clamp01(opacity);
            end.a *= Mathf.Clamp01(opacity);
            line.startColor = start;
            line.endColor = end;
        }

        /// <summary>
        /// The null checks let this run even when the renderers have not been created.
        /// </summary>
        private void Hide()
        {
            if (core != null) { core.enabled = false; core.positionCount = 0; }
            if (glow != null) { glow.enabled = false; glow.positionCount = 0; }
        }
    }
}
