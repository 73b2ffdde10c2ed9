/*
 * Renders one lightning strike as two view-aligned LineRenderers that share a material and a taper
 * curve, with the core sorted above the wider glow. Build sets both renderers up once and leaves
 * the component disabled. Draw copies the points, clamps the spec's values and turns Update on.
 * Update ages the arc and scales width and alpha by a fade envelope times flicker until the
 * lifetime runs out, then Retire clears the lines and passes the arc to
 * MjolnirLightningTrail.Release. While the arc is alive, TryGetEnd and TryGetPointAt read
 * positions back from the core line.
 */
using System;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// One pooled strike, drawn as a core line plus a wider glow line over a shared material,
    /// recycled through a dormant pool.
    /// </summary>
    internal sealed class MjolnirLightningTrailArc : MonoBehaviour
    {
        private static readonly Color CoreNear = new Color(1f, 1f, 1f, 1f);

        private static readonly Color CoreFar = new Color(0.55f, 0.80f, 1f, 1f);

        private static readonly Color GlowNear = new Color(0.28f, 0.62f, 1f, 1f);

        private static readonly Color GlowFar = new Color(0.05f, 0.16f, 0.62f, 1f);

        private LineRenderer core;

        private LineRenderer glow;

        private float age;

        private float lifetime;

        private float peakCoreWidth;

        private float glowWidthScale;

        private float peakBrightness;

        private float flickerRate;

        private int flickerSeed;

        private int drawnPoints;

        internal void Build(Material shared)
        {
            // Thin at the tail: the charge fades as it travels.
            AnimationCurve taper = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.2f, 0.60f), new Keyframe(0.5f, 0.26f),
                new Keyframe(0.75f, 0.10f), new Keyframe(1f, 0.02f));
            // Sorting order 1 against the glow's 0 keeps the core drawn on top. Unity allows only
            // one LineRenderer per GameObject, so the glow needs its own child object.
            core = Configure(gameObject, shared, taper, 1);
            GameObject glowHost = new GameObject("Glow");
            glowHost.transform.SetParent(transform, false);
            glow = Configure(glowHost, shared, taper, 0);
            // Keeps Update from running until Draw supplies points and a spec.
            enabled = false;
        }

        private static LineRenderer Configure(
            GameObject host,
            Material shared,
            AnimationCurve taper,
            int sortingOrder)
        {
            LineRenderer line = host.AddComponent<LineRenderer>();
            line.sharedMaterial = shared;
            line.useWorldSpace = true;
            line.numCapVertices = 0;
            line.numCornerVertices = 1;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.widthCurve = taper;
            line.sortingOrder = sortingOrder;
            line.positionCount = 0;
            return line;
        }

        internal void Draw(Vector3[] points, int count, in MjolnirBoltSpec spec)
        {
            // Bounds the count by the array. A count of 12 over a 10-element array draws 10
            // points, and a negative count draws nothing.
            drawnPoints = Mathf.Clamp(count, 0, points.Length);
            core.positionCount = drawnPoints;
            glow.positionCount = drawnPoints;
            for (int index = 0; index < drawnPoints; index++)
            {
                core.SetPosition(index, points[index]);
                glow.SetPosition(index, points[index]);
            }

            age = 0f;
            // The 0.03 s floor keeps age / lifetime in Update finite. A spec lifetime of 0 becomes
            // 0.03.
            lifetime = Mathf.Max(0.03f, spec.Lifetime);
            peakCoreWidth = Mathf.Max(0.001f, spec.CoreWidth);
            // A scale below 1 is raised to 1, so the glow is never narrower than the core.
            glowWidthScale = Mathf.Max(1f, spec.GlowScale);
            peakBrightness = Mathf.Clamp01(spec.Brightness);
            flickerRate = Mathf.Max(0f, spec.FlickerRate);
            // Each strike gets a fresh seed for Flicker.
            flickerSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            core.enabled = true;
            glow.enabled = true;
            enabled = true;
            // Shows full brightness at once, before the first Update.
            ApplyFade(1f);
        }

        /// <summary>True while the arc is alive, with its drawn head end and outward
        /// heading along the last segment.</summary>
        internal bool TryGetEnd(out Vector3 point, out Vector3 heading)
        {
            point = default;
            heading = default;
            // Retire zeroes drawnPoints and disables the component, so queries on a recycled arc
            // fail here.
            if (drawnPoints < 2 || !enabled)
            {
                return false;
            }

            point = core.GetPosition(drawnPoints - 1);
            Vector3 back = point - core.GetPosition(drawnPoints - 2);
            // A last segment shorter than 0.001 units has no usable direction to normalize.
            if (back.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            heading = back.normalized;
            return true;
        }

        /// <summary>True while the arc is alive, at its drawn point nearest a travel
        /// fraction, with the local tangent.</summary>
        internal bool TryGetPointAt(float fraction, out Vector3 point, out Vector3 heading)
        {
            point = default;
            heading = default;
            if (drawnPoints < 3 || !enabled)
            {
                return false;
            }

            // Stays one point in from each end so both neighbours exist for a central difference.
            // With 5 points, fraction 0.6 gives round(2.4) = 2, and fraction 1 gives 4, clamped to
            // 3.
            int index = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Clamp01(fraction) * (drawnPoints - 1)), 1, drawnPoints - 2);
            point = core.GetPosition(index);
            Vector3 tangent = core.GetPosition(index + 1) - core.GetPosition(index - 1);
            if (tangent.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            heading = tangent.normalized;
            return true;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The arc retires once its age reaches the lifetime.
            if (age >= lifetime)
            {
                Retire();
                return;
            }

            float envelope = LightningTrailPolicy.FadeEnvelope(age / lifetime);
            ApplyFade(envelope * LightningTrailPolicy.Flicker(flickerSeed, age, flickerRate));
        }

        private void ApplyFade(float envelope)
        {
            float level = peakBrightness * Mathf.Clamp01(envelope);
            // Width shrinks to 55% at zero level. A peak of 0.1 at level 0.5 gives 0.1 × 0.775 =
            // 0.0775.
            float width = peakCoreWidth * Mathf.Lerp(0.55f, 1f, level);
            core.widthMultiplier = width;
            glow.widthMultiplier = width * glowWidthScale;
            Tint(core, CoreNear, CoreFar, level, 0.18f);
            // The glow's alpha follows the square of the level, so it fades faster than the core.
            // Level 0.5 gives 0.2375.
            Tint(glow, GlowNear, GlowFar, level * level * 0.95f, 0.32f);
        }

        private static void Tint(LineRenderer line, Color near, Color far, float level, float tailScale)
        {
            // Color is a struct, so these are copies and the static colours stay unchanged.
            Color front = near;
            Color back = far;
            front.a = level;
            // The line's end, its last point, is fainter than its start by tailScale.
            back.a = level * tailScale;
            line.startColor = front;
            line.endColor = back;
        }

        private void Retire()
        {
            enabled = false;
            core.enabled = false;
            glow.enabled = false;
            // Clearing the position counts hides any stale geometry before the arc is handed back
            // through Release.
            core.positionCount = 0;
            glow.positionCount = 0;
            drawnPoints = 0;
            MjolnirLightningTrail.Release(this);
        }

        private void OnDestroy()
        {
            // Reports the destroyed arc to MjolnirLightningTrail.Forget.
            MjolnirLightningTrail.Forget(this);
        }
    }
}
