using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Controlled throw lifecycle that keeps animation continuous while charge and cooldown change.
/// </summary>
/// <remarks>
/// The bound hammer gets a trail through <see cref="MjolnirEffects.AddHammerTrail"/> that follows
/// the charge. At high charge the camera gets a small shake unless the effect intensity is zero.
/// The trails are removed on completion and on item loss.
/// </remarks>
internal sealed class MjolnirThrowSpin
{
    /// <summary>
    /// A cancel fades the visuals out over this many seconds.
    /// </summary>
    private const float CancelSeconds = 0.28f;

    private MjolnirConfig config;
    private Player player;
    private Transform trailRoot;
    private float normalizedCharge;
    private float overcharge;
    private float chargeBlend;
    private float releaseAge;
    private float releaseDuration;
    private float cancelAge;
    private bool active;
    private bool releasing;
    private bool cancelling;
    private float nextCameraShake;

    /// <summary>True while a charge, release, or cancel animation should own the visuals.</summary>
    internal bool IsActive
    {
        get { return active; }
    }

    /// <summary>Current 0..1 charge/release blend for effects that fade with the animation.</summary>
    internal float VisualBlend
    {
        // Charge blend times the fade: halfway through a release SmoothStep gives 0.5, so the
        // blend halves.
        get { return active ? chargeBlend * LifecycleBlend() : 0f; }
    }

    /// <summary>Starts charge feedback for the local warrior.</summary>
    internal void Begin(Player owner, MjolnirConfig settings)
    {
        player = owner;
        config = settings;
        normalizedCharge = 0f;
        overcharge = 0f;
        chargeBlend = 0f;
        releaseAge = 0f;
        releaseDuration = 0f;
        cancelAge = 0f;
        active = true;
        releasing = false;
        cancelling = false;
        nextCameraShake = 0f;
        // Drops any trail left from a previous throw before the new charge begins.
        StopTrail();
    }

    /// <summary>Updates percentage and overcharge without changing lifecycle phase.</summary>
    internal void SetCharge(float charge, float extraCharge)
    {
        normalizedCharge = Mathf.Clamp01(charge);
        overcharge = Mathf.Max(0f, extraCharge);
    }

    /// <summary>Transitions from charge into the observable high-speed release.</summary>
    internal void BeginRelease(float duration)
    {
        if (!active)
        {
            return;
        }

        releasing = true;
        cancelling = false;
        releaseAge = 0f;
        // Kept at least 0.01 s so LifecycleBlend never divides by zero.
        releaseDuration = Mathf.Max(0.01f, duration);
    }

    /// <summary>Cancels uncommitted charge without precessing into an intentional throw.</summary>
    internal void BeginCancel()
    {
        if (!active)
        {
            return;
        }

        cancelling = true;
        releasing = false;
        cancelAge = 0f;
    }

    /// <summary>Advances the bounded charge or release animation.</summary>
    internal void Tick(float deltaTime)
    {
        if (!active)
        {
            return;
        }

        float elapsed = Mathf.Max(0f, deltaTime);
        if (releasing)
        {
            releaseAge += elapsed;
        }
        else if (cancelling)
        {
            cancelAge += elapsed;
        }
        else
        {
            // Charge blend only moves during the charge phase; release and cancel fade through
            // LifecycleBlend while it stays frozen.
            float target = Mathf.SmoothStep(0f, 1f, normalizedCharge);
            // It moves at (2.5 + spin speed) per second, so with a spin speed of 0 it takes 0.4 s
            // to go from 0 to 1.
            chargeBlend = Mathf.MoveTowards(chargeBlend, target, (2.5f + config.ThrowSpinSpeed.Value) * elapsed);
            EmitSubtleCameraMovement();
        }

        // Going inactive zeroes VisualBlend and stops any later trail or shake until the next
        // Begin.
        if (releasing && releaseAge >= releaseDuration)
        {
            active = false;
            StopTrail();
        }
        else if (cancelling && cancelAge >= CancelSeconds)
        {
            active = false;
            StopTrail();
        }
    }

    /// <summary>Updates the cosmetic trail for one bound hammer without mutating prefab assets.</summary>
    internal void ApplyHammerVisual(Transform candidate, Vector3 gripToHead)
    {
        if (!active || candidate == null || !candidate || gripToHead.sqrMagnitude <= 1e-06f)
        {
            return;
        }

        UpdateTrail(candidate);
    }

    /// <summary>Removes per-hammer cosmetic state on item loss.</summary>
    internal void Reset()
    {
        active = false;
        releasing = false;
        cancelling = false;
        StopTrail();
    }

    private float LifecycleBlend()
    {
        if (cancelling)
        {
            return 1f - Mathf.SmoothStep(0f, 1f, cancelAge / CancelSeconds);
        }

        if (releasing)
        {
            return 1f - Mathf.SmoothStep(0f, 1f, releaseAge / Mathf.Max(0.01f, releaseDuration));
        }

        return 1f;
    }

    private void EmitSubtleCameraMovement()
    {
        if (player == null || !player || normalizedCharge < 0.9f || Time.time < nextCameraShake)
        {
            return;
        }

        // Shaking needs at least 90% charge, fires at most every 0.16 s, and is scaled by
        // intensity clamped to 0..2. For example, 0.9 charge at intensity 2 gives about 0.041.
        float intensity = Mathf.Clamp(config.ThrowSpinEffectIntensity.Value, 0f, 2f);
        if (intensity <= 0f)
        {
            return;
        }

        nextCameraShake = Time.time + 0.16f;
        float amount = Mathf.Lerp(0.008f, 0.022f, normalizedCharge) * intensity;
        MjolnirEffects.Shake(player.transform.position + (player.transform.forward * 0.5f), 3f, amount, config);
    }

    private void UpdateTrail(Transform candidate)
    {
        if (!active || VisualBlend <= 0.05f || normalizedCharge < 0.2f
            || config.ThrowSpinEffectIntensity.Value <= 0f)
        {
            StopTrail();
            return;
        }

        // Only one hammer carries the trail; switching candidates strips the trail from the old
        // one first.
        if (trailRoot != null && trailRoot != candidate)
        {
            StopTrail();
        }

        trailRoot = candidate;
        MjolnirEffects.AddHammerTrail(
            candidate.gameObject,
            config.ReducedLightningFlash.Value,
            normalizedCharge,
            overcharge);

        TrailRenderer trailRenderer = candidate.GetComponent<TrailRenderer>();
        if (trailRenderer == null)
        {
            return;
        }

        // Lerp clamps its factor, so strength above 1 leaves trail time and width at their
        // maximum. Intensity above 1 only matters while VisualBlend is below 1.
        float strength = Mathf.Clamp(config.ThrowSpinEffectIntensity.Value, 0f, 2f) * VisualBlend;
        trailRenderer.time = Mathf.Lerp(0.07f, 0.24f, strength);
        trailRenderer.startWidth = Mathf.Lerp(0.012f, 0.085f, strength);
        trailRenderer.endWidth = 0f;
        trailRenderer.startColor = new Color(0.45f, 0.68f, 0.82f, Mathf.Lerp(0.08f, 0.34f, Mathf.Clamp01(strength)));
        trailRenderer.endColor = new Color(0.25f, 0.48f, 0.68f, 0f);
        trailRenderer.emitting = true;
    }

    private void StopTrail()
    {
        if (trailRoot != null && (bool)trailRoot)
        {
            MjolnirEffects.RemoveHammerTrail(trailRoot.gameObject);
        }

        trailRoot = null;
    }
}
