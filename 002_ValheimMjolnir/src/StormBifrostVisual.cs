/*
 * Animates a storm beam built from line renderers, driven each frame by its age since Began: a
 * core and halo column, seven turning stripes each with a spiral ribbon, three expanding ground
 * rings, seven spokes and a pulsing light. While Charging the beam grows from 70% to full scale;
 * otherwise it shrinks to 65% and fades out over its last third. The same file holds a scorch-mark
 * fader whose heat layer fades within 30 s and whose ash layer lasts up to 300 s.
 */
using UnityEngine;
using Time = UnityEngine.Time;

internal sealed class StormBifrostVisual : MonoBehaviour
{
    internal LineRenderer Halo, Core;
    internal readonly LineRenderer[] Stripes = new LineRenderer[7];
    internal readonly LineRenderer[] Ribbons = new LineRenderer[7];
    internal readonly LineRenderer[] Rings = new LineRenderer[3], Spokes = new LineRenderer[7];
    internal Light Glow;
    internal bool Charging;
    internal float Duration, Began;

    /// <summary>
    /// Unscaled time keeps the animation moving when the time scale changes, and the clamp turns a
    /// Began in the future into age zero.
    /// </summary>
    void Update() { Refresh(Mathf.Max(0f, Time.unscaledTime - Began)); }

    internal void Refresh(float age)
    {
        if (!Core || !Halo) return;
        // The 0.1 floor avoids dividing by zero when Duration is unset; lifecycle is the elapsed
        // fraction, held to 0..1.
        float lifecycle = Mathf.Clamp01(age / Mathf.Max(0.1f, Duration));
        float ignition = Charging
            ? Mathf.Lerp(0.70f, 1f, Mathf.SmoothStep(0f, 1f, lifecycle))
            : Mathf.Lerp(1.00f, 0.65f, lifecycle);
        // Alpha stays at 1 until two thirds of the lifecycle have passed and then falls linearly:
        // at lifecycle 0.8 it is 0.2 × 3 = 0.6.
        float alpha = Charging ? 1f : Mathf.Clamp01((1f - lifecycle) * 3f);
        float baseRadius = Mathf.Lerp(1.5f, 4.1f, ignition);
        float beamHeight = Mathf.Lerp(35f, 150f, ignition);
        // The start and end widths are equal, so the core is a straight column 3.2 × ignition wide
        // and the halo one 12 × ignition wide.
        float visibleWidth, coreStart = visibleWidth = 3.2f * ignition;
        Core.startWidth = visibleWidth;
        Core.endWidth = coreStart;
        float haloStart = visibleWidth = 12f * ignition;
        Halo.startWidth = visibleWidth;
        Halo.endWidth = haloStart;
        Core.SetPosition(1, Vector3.up * beamHeight);
        Halo.SetPosition(1, Vector3.up * beamHeight);
        Core.startColor = Core.endColor = new Color(1f, 0.93f, 1f, 0.74f * alpha);
        Halo.startColor = Halo.endColor = new Color(0.6f, 0.26f, 1f, 0.45f * alpha);
        for (int s = 0; s < Stripes.Length; s++) {
            LineRenderer stripe = Stripes[s], ribbon = Ribbons[s];
            if (!stripe || !ribbon) continue;
            float angle = s * Mathf.PI * 2f / Stripes.Length + age * 5.5f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            stripe.startWidth = 4.8f * ignition;
            stripe.endWidth = 3.6f * ignition;
            stripe.SetPosition(0, direction * baseRadius * 0.8f + Vector3.up * 0.1f);
            stripe.SetPosition(1, direction * baseRadius + Vector3.up * (beamHeight * 0.32f));
            stripe.SetPosition(2, direction * baseRadius * 0.7f + Vector3.up * beamHeight);
            // Stripes and ribbons keep the stripe's existing RGB; only the alpha is rewritten,
            // 0.28 for the stripe and 0.63 for the ribbon, each scaled by alpha.
            Color stripeColor = stripe.startColor; stripeColor.a = 0.28f * alpha;
            stripe.startColor = stripe.endColor = stripeColor;
            ribbon.startWidth = ribbon.endWidth = 0.65f * ignition; stripeColor.a = 0.63f * alpha;
            ribbon.startColor = ribbon.endColor = stripeColor;
            // Each ribbon is written at 25 positions. Height runs from 0 to 1 in steps of 1/24,
            // the spiral makes three full turns (6π) up the beam, and the radius wobbles by 0.13
            // around 1.15 × baseRadius.
            for (int point = 0; point < 25; point++) {
                float height = point / 24f;
                float spiral = angle + height * Mathf.PI * 6f - age * 12f;
                float ribbonRadius = baseRadius * (1.15f + 0.13f * Mathf.Sin(height * 9f + age * 3f));
                ribbon.SetPosition(point, new Vector3(Mathf.Cos(spiral) * ribbonRadius,
                    height * beamHeight, Mathf.Sin(spiral) * ribbonRadius));
            }
        }
        for (int r = 0; r < Rings.Length; r++) {
            LineRenderer ring = Rings[r];
            if (!ring) continue;
            // The rings sit a third of a cycle apart. Each one grows from 0.6 to 6 (times
            // ignition) over 1.25 s while rising 0.7 and fading as t nears 1, then starts again.
            float offset = r / 3f;
            float t = Mathf.Repeat(age * 0.8f + offset, 1f);
            float radius = Mathf.Lerp(0.6f, 6f, t) * ignition;
            ring.startWidth = ring.endWidth = 0.15f * ignition;
            ring.startColor = ring.endColor = new Color(0.8f, 0.95f, 1f, (1f - t) * alpha);
            for (int point = 0; point < 65; point++) {
                float angle = point * Mathf.PI * 2f / 64f;
                ring.SetPosition(point, new Vector3(Mathf.Cos(angle) * radius,
                    0.13f + t * 0.7f, Mathf.Sin(angle) * radius));
            }
        }
        for (int s = 0; s < Spokes.Length; s++) {
            LineRenderer spoke = Spokes[s];
            if (!spoke) continue;
            float angle = s * Mathf.PI * 2f / Spokes.Length + age * 7f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            spoke.SetPosition(0, Vector3.up * 0.15f + direction * 1.1f);
            spoke.SetPosition(1, Vector3.up * 0.4f + direction * 5f * ignition);
            spoke.SetPosition(2, Vector3.up * 0.15f + direction * 10f * ignition);
            Color spokeColor = spoke.startColor;
            // Spoke alpha pulses between 0.06 and 0.26 times alpha, and each spoke's index shifts
            // its phase.
            spokeColor.a = alpha * (0.16f + 0.10f * Mathf.Sin(age * 12f + s));
            spoke.startColor = spoke.endColor = spokeColor;
        }
        if (Glow) { Glow.intensity = (6.5f + 1.6f * Mathf.Sin(age * 10f)) * ignition * alpha;
            Glow.range = 25f * ignition; }
    }
}

/// <summary>A scar: heat dies first; ash remains briefly before both are destroyed.</summary>
internal sealed class StormBifrostMarkFade : MonoBehaviour
{
    private UnityEngine.MeshRenderer surface;
    private UnityEngine.MeshRenderer heatSurface;
    private Mesh mesh;
    private Material material, heatMaterial;
    private float began;
    /// <summary>
    /// Init takes the mesh and the two renderers' material instances; OnDestroy destroys the mesh
    /// and both materials.
    /// </summary>
    internal void Init(UnityEngine.MeshRenderer renderer, Mesh ownedMesh, UnityEngine.MeshRenderer heat) {
        surface = renderer; mesh = ownedMesh; material = renderer.material;
        heatSurface = heat; heatMaterial = heat.material; began = Time.unscaledTime;
    }
    private void Update()
    {
        // The heat layer fades over the first 30 s with a flicker and then its renderer is
        // disabled. The ash holds full opacity until 180 s and fades linearly to zero at 300 s,
        // when the object destroys itself; at 240 s the ash alpha is 0.5.
        float age = Time.unscaledTime - began;
        if (age >= 300f) { Destroy(gameObject); return; }
        if (material != null) material.color = new Color(1f, 1f, 1f,
            1f - UnityEngine.Mathf.Clamp01((age - 180f) / 120f));
        if (heatMaterial != null) {
            float heat = 1f - UnityEngine.Mathf.Clamp01(age / 30f);
            heatMaterial.color = new Color(1f, 1f, 1f, heat * (0.82f + 0.18f *
                UnityEngine.Mathf.Sin(age * 5.1f)));
            if (age >= 30f && heatSurface != null) heatSurface.enabled = false;
        }
    }
    private void OnDestroy() {
        if (mesh) Destroy(mesh); if (material) Destroy(material);
        if (heatMaterial) Destroy(heatMaterial);
    }
}
