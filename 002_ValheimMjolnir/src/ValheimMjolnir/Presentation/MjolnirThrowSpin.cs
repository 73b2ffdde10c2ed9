/*
 * Tracks a client-side charge state that drives a cosmetic trail and a light camera shake. Begin
 * activates it; the caller then pushes SetCharge values, calls Tick each frame and passes the
 * hammer to ApplyHammerVisual. BeginRelease or BeginCancel starts a fade, after which Tick
 * deactivates the state and removes the trail. VisualBlend combines the eased charge with that
 * fade.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// Client-local hammer drama during a charge and the first flight. The real
  /// item remains untouched; only a cosmetic trail and a slight camera shake are added.
  /// </summary>
  internal sealed class MjolnirThrowSpin
  {
    private const float CancelSeconds = 0.28f;
    private MjolnirConfig config;
    private Player player;
    private Transform trailRoot;
    private float normalizedCharge;
    private float overcharge;
    /// <summary>
    /// Eased toward the smoothstepped charge while charging, then held fixed during release or
    /// cancel.
    /// </summary>
    private float chargeBlend;
    private float releaseAge;
    private float releaseDuration;
    private float cancelAge;
    private bool active;
    private bool releasing;
    private bool cancelling;
    private float nextCameraShake;

    internal bool IsActive { get { return active; } }
    /// <summary>
    /// For example, chargeBlend 0.8 halfway through a release gives 0.8 × 0.5 = 0.4.
    /// </summary>
    internal float VisualBlend { get { return active ? chargeBlend * LifecycleBlend() : 0f; } }

    internal void Begin(Player owner, MjolnirConfig settings)
    {
      player = owner;
      config = settings;
      normalizedCharge = overcharge = chargeBlend = releaseAge = releaseDuration = cancelAge = 0f;
      active = true;
      releasing = cancelling = false;
      nextCameraShake = 0f;
      // Removes any trail left on a hammer from an earlier run.
      StopTrail();
    }

    internal void SetCharge(float charge, float extraCharge)
    {
      normalizedCharge = Mathf.Clamp01(charge);
      // Overcharge has no upper bound here.
      overcharge = Mathf.Max(0f, extraCharge);
    }

    internal void BeginRelease(float duration)
    {
      if (!active)
        return;
      releasing = true;
      cancelling = false;
      releaseAge = 0f;
      // The minimum of 0.01 keeps the age ratio finite.
      releaseDuration = Mathf.Max(0.01f, duration);
    }

    internal void BeginCancel()
    {
      if (!active)
        return;
      // A cancel replaces a release that is already running.
      cancelling = true;
      releasing = false;
      cancelAge = 0f;
    }

    internal void Tick(float deltaTime)
    {
      if (!active)
        return;
      float dt = Mathf.Max(0f, deltaTime);
      if (releasing)
        releaseAge += dt;
      else if (cancelling)
        cancelAge += dt;
      else
      {
        float target = Mathf.SmoothStep(0f, 1f, normalizedCharge);
        // With ThrowSpinSpeed 1 the blend moves 3.5 per second, so reaching full takes about 0.29
        // s.
        chargeBlend = Mathf.MoveTowards(chargeBlend, target, (2.5f + config.ThrowSpinSpeed.Value) * dt);
        EmitSubtleCameraMovement();
      }

      // After the fade time passes the state goes inactive; ApplyHammerVisual and Tick then do
      // nothing.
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

    // The item prefab is shared. Only the hammer instance passed in here
    // receives the cosmetic trail.
    internal void ApplyHammerVisual(Transform candidate, Vector3 gripToHead)
    {
      // The bool test rejects destroyed transforms, and a near-zero gripToHead skips the frame.
      if (!active || candidate == null || !candidate || gripToHead.sqrMagnitude <= 0.000001f)
        return;
      UpdateTrail(candidate);
    }

    internal void Reset()
    {
      active = releasing = cancelling = false;
      StopTrail();
    }

    private float LifecycleBlend()
    {
      if (cancelling)
        return 1f - Mathf.SmoothStep(0f, 1f, cancelAge / CancelSeconds);
      if (releasing)
        return 1f - Mathf.SmoothStep(0f, 1f, releaseAge / Mathf.Max(0.01f, releaseDuration));
      return 1f;
    }

    private void EmitSubtleCameraMovement()
    {
      // The shake fires only at 90% charge or more, and no more than once every 0.16 s.
      if (player == null || !player || normalizedCharge < 0.9f || Time.time < nextCameraShake)
        return;
      float intensity = Mathf.Clamp(config.ThrowSpinEffectIntensity.Value, 0f, 2f);
      if (intensity <= 0f)
        return;
      nextCameraShake = Time.time + 0.16f;
      // At intensity 1, charge 0.9 shakes by about 0.0206 and full charge by 0.022.
      MjolnirEffects.Shake(player.transform.position + player.transform.forward * 0.5f, 3f, Mathf.Lerp(0.008f, 0.022f, normalizedCharge) * intensity, config);
    }

    private void UpdateTrail(Transform candidate)
    {
      // Under 20% charge, a nearly faded blend or zero intensity removes the trail instead of
      // updating it.
      if (!active || VisualBlend <= 0.05f || normalizedCharge < 0.2f || config.ThrowSpinEffectIntensity.Value <= 0f)
      {
        StopTrail();
        return;
      }
      // Switching to another hammer instance removes the trail from the old one first.
      if (trailRoot != null && trailRoot != candidate)
        StopTrail();
      trailRoot = candidate;
      MjolnirEffects.AddHammerTrail(candidate.gameObject, config.ReducedLightningFlash.Value, normalizedCharge, overcharge);
      TrailRenderer trail = candidate.GetComponent<TrailRenderer>();
      if (trail != null)
      {
        // Amount can reach 2; the Lerps clamp it, so time and width saturate at 1. Amount 0.5
        // gives time 0.155 and start width about 0.049.
        float amount = Mathf.Clamp(config.ThrowSpinEffectIntensity.Value, 0f, 2f) * VisualBlend;
        trail.time = Mathf.Lerp(0.07f, 0.24f, amount);
        trail.startWidth = Mathf.Lerp(0.012f, 0.085f, amount);
        trail.endWidth = 0f;
        trail.startColor = new Color(0.45f, 0.68f, 0.82f, Mathf.Lerp(0.08f, 0.34f, Mathf.Clamp01(amount)));
        trail.endColor = new Color(0.25f, 0.48f, 0.68f, 0f);
        trail.emitting = true;
      }
    }

    private void StopTrail()
    {
      // Skips removal when the hammer object has already been destroyed.
      if (trailRoot != null && trailRoot)
        MjolnirEffects.RemoveHammerTrail(trailRoot.gameObject);
      trailRoot = null;
    }
  }
}
