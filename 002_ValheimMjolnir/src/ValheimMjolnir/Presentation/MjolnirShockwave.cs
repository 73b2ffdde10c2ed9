/*
 * Draws an expanding, fading ring with a LineRenderer. Initialize sets radius, lifetime, width and
 * colour, and can run again on a component that is reused. Update widens the ring along an
 * ease-out curve and fades its alpha. When the lifetime ends, it disables the line and calls
 * MjolnirEffects.ReleaseShockwave. The material is created once per component and destroyed only
 * in OnDestroy.
 */
using BepInEx;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using ValheimMjolnir.Compatibility;
using System;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirShockwave : MonoBehaviour
    {
        private float age;
        private Color baseColor;
        private float lifetime;
        private LineRenderer line;
        private Material material;
        private float radius;

        internal void Initialize(float maximumRadius, bool reducedFlash, float duration, float intensity)
        {
            // Floors of 0.25 for the radius and 0.1 s for the lifetime. The lifetime floor also
            // keeps age / lifetime from dividing by zero.
            radius = Mathf.Max(0.25f, maximumRadius);
            lifetime = Mathf.Max(0.1f, duration);
            age = 0f;
            // ReferenceEquals skips Unity's overloaded null check, so the LineRenderer is fetched
            // or added only on the first Initialize.
            if (ReferenceEquals(line, null))
            {
                line = gameObject.GetComponent<LineRenderer>() ??
                    gameObject.AddComponent<LineRenderer>();
            }
            if (material == null)
            {
                // Falls back to Sprites/Default when the particle shader is not found.
                Shader shader = Shader.Find("Particles/Standard Unlit") ??
                    Shader.Find("Sprites/Default");
                material = new Material(shader);
            }
            line.enabled = true;
            line.material = material;
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = 48;
            // Reduced flash at intensity 2 gives 0.055 * 2 = 0.11. Intensities below 0.25 count as
            // 0.25.
            line.widthMultiplier = (reducedFlash ? 0.055f : 0.1f) * Mathf.Max(0.25f, intensity);
            line.startColor = reducedFlash
                ? new Color(0.2f, 0.5f, 0.9f, 0.65f)
                : new Color(0.8f, 0.95f, 1f, 0.95f);
            line.endColor = line.startColor;
            baseColor = line.startColor;
        }

        private void Update()
        {
            if (line == null)
            {
                return;
            }

            age += Time.deltaTime;
            float normalized = Mathf.Clamp01(age / lifetime);
            // Ease-out: half the lifetime gives radius * (1 - 0.25) = 0.75 of the full radius.
            float currentRadius = radius * (1f - ((1f - normalized) * (1f - normalized)));
            Color color = baseColor;
            // Alpha is derived from the starting colour each frame, so the fade follows the lifetime.
            // Initialize sets the starting colour again on reuse.
            color.a *= 1f - normalized;
            line.startColor = color;
            line.endColor = color;
            for (int index = 0; index < line.positionCount; index++)
            {
                float angle = index * Mathf.PI * 2f / line.positionCount;
                // The ring lies flat in the world XZ plane around the current position, so it
                // follows the object if it moves.
                line.SetPosition(index, transform.position + new Vector3(Mathf.Cos(angle) * currentRadius, 0f, Mathf.Sin(angle) * currentRadius));
            }

            // age keeps growing until Initialize resets it, so the release condition stays true
            // after this frame.
            if (age >= lifetime)
            {
                line.enabled = false;
                MjolnirEffects.ReleaseShockwave(this);
            }
        }

        private void OnDestroy()
        {
            // Runs only on destruction, not on release, so a reused component keeps its material.
            if (material != null)
            {
                Destroy(material);
                material = null;
            }
        }
    }
}
