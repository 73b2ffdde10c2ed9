/*
 * A flight aura that eases one intensity value toward a target and drives a state light plus two
 * procedural lightning orbits from it. Initialize builds those parts once and must run before
 * Begin, SetIntensity or Stop, which only move the target and re-enable Update. Update rises at
 * 2.8 per second and falls faster at 4.2 per second. Once both values reach zero it hides the
 * orbits, releases the state light and disables itself. Orbit shapes are regenerated on a timer
 * and only faded in between.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Personal lightning aura shown while Mjölnir carries flight.
    /// </summary>
    internal sealed class MjolnirFlightLightningAura : MonoBehaviour
    {
        private MjolnirConfig config;
        private MjolnirProceduralLightningOrbit primaryOrbit;
        private MjolnirProceduralLightningOrbit secondaryOrbit;
        private MjolnirHammerLight stateLight;
        private float currentIntensity;
        private float targetIntensity;
        private float nextRefresh;
        private bool initialized;

        internal void Initialize(MjolnirConfig settings)
        {
            config = settings;
            // Later calls only replace the config; the light and both orbits are created once per
            // component.
            if (!initialized)
            {
                initialized = true;
                stateLight = MjolnirEffects.CreateStateLight(
                    transform,
                    settings,
                    MjolnirLightPhase.Flying);
                primaryOrbit = MjolnirProceduralLightningOrbit.Create(
                    transform,
                    "Jalledex_Mjolnir_FlightLightningPrimary",
                    true,
                    settings);
                secondaryOrbit = MjolnirProceduralLightningOrbit.Create(
                    transform,
                    "Jalledex_Mjolnir_FlightLightningSecondary",
                    true,
                    settings);
            }
        }

        internal void Begin()
        {
            // 0.58 is the flight floor, the same lower bound that SetIntensity clamps to.
            targetIntensity = 0.58f;
            enabled = true;
        }

        internal void SetIntensity(float normalizedIntensity)
        {
            // Any request, even zero, keeps the target at 0.58 or more; only Stop sets it to zero.
            targetIntensity = Mathf.Clamp(normalizedIntensity, 0.58f, 1f);
            enabled = true;
        }

        internal void Stop()
        {
            targetIntensity = 0f;
            enabled = true;
        }

        private void Update()
        {
            // From 0 to 0.58 at 2.8 per second takes about 0.21 s; falling from 1 to 0 at 4.2 per
            // second takes about 0.24 s.
            float rate = targetIntensity > currentIntensity ? 2.8f : 4.2f;
            currentIntensity = Mathf.MoveTowards(
                currentIntensity,
                targetIntensity,
                rate * Time.deltaTime);

            // Both conditions are required, so a fade-in that is still near zero is not taken for
            // a finished fade-out.
            if (currentIntensity <= 0.001f && targetIntensity <= 0f)
            {
                currentIntensity = 0f;
                Hide();
                MjolnirEffects.ReleaseStateLight(stateLight);
                enabled = false;
                return;
            }

            Show();
            MjolnirEffects.UpdateStateLight(
                stateLight,
                MjolnirLightPhase.Flying,
                currentIntensity);
            // The factor runs from 1.7 at zero to 2.4 at full; at 0.58 it is 1.7 + 0.7 × 0.58 ≈
            // 2.11.
            float strength = config.LightningEffectIntensity.Value * Mathf.Lerp(1.7f, 2.4f, currentIntensity);
            if (Time.time >= nextRefresh)
            {
                // Regeneration happens every 0.085 s on the Low preset and every 0.045 s
                // otherwise, which bounds how often orbit geometry is rebuilt.
                nextRefresh = Time.time + (config.Performance.Value == PerformancePreset.Low ? 0.085f : 0.045f);
                if (primaryOrbit != null)
                {
                    primaryOrbit.Refresh(currentIntensity, strength);
                }

                if (secondaryOrbit != null)
                {
                    // The secondary orbit runs at 90% intensity and 92% strength of the primary,
                    // so the two orbits differ.
                    secondaryOrbit.Refresh(currentIntensity * 0.9f, strength * 0.92f);
                }
            }
            else
            {
                // Between refreshes only the opacity follows the fade, and the orbit shape is left
                // as it is.
                if (primaryOrbit != null)
                {
                    primaryOrbit.SetOpacity(currentIntensity);
                }

                if (secondaryOrbit != null)
                {
                    secondaryOrbit.SetOpacity(currentIntensity * 0.9f);
                }
            }
        }

        private void Show()
        {
            if (primaryOrbit != null)
            {
                primaryOrbit.Show();
            }

            if (secondaryOrbit != null)
            {
                secondaryOrbit.Show();
            }
        }

        private void Hide()
        {
            if (primaryOrbit != null)
            {
                primaryOrbit.Hide();
            }

            if (secondaryOrbit != null)
            {
                secondaryOrbit.Hide();
            }
        }

        /// <summary>
        /// Tearing down both orbits and releasing the state light, then dropping the references,
        /// leaves nothing for a later Update to touch.
        /// </summary>
        private void OnDestroy()
        {
            if (primaryOrbit != null)
            {
                primaryOrbit.Destroy();
            }

            if (secondaryOrbit != null)
            {
                secondaryOrbit.Destroy();
            }

            MjolnirEffects.ReleaseStateLight(stateLight);

            primaryOrbit = null;
            secondaryOrbit = null;
            stateLight = null;
        }
    }
}
