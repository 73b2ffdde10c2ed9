/*
 * Draws a flat ring at a ground point as a looping LineRenderer. The renderer is created lazily
 * and kept between Show calls. Show recomputes the ring points only when the centre, radius or
 * surface normal moves past small thresholds, and it toggles the root object for visibility. An
 * exception or a null graphics device sets failed. After that, Show only hides. Dispose destroys
 * the root and material and resets radius and visibility, but it leaves failed set.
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
    internal sealed class MjolnirGroundMarker
    {
        /// <summary>
        /// Lifts each ring point 0.08 units along the surface normal.
        /// </summary>
        private const float SurfaceOffset = 0.08f;
        /// <summary>
        /// 0.0004 is 0.02 squared, so the centre must move more than 0.02 units before the points
        /// are recomputed.
        /// </summary>
        private const float RebuildDistanceSquared = 0.0004f;
        private const float RebuildRadiusDelta = 0.02f;
        private readonly MjolnirConfig config;
        private readonly Color color;
        private readonly string name;
        private GameObject root;
        private LineRenderer line;
        private Material material;
        private Vector3 center;
        private Vector3 normal = Vector3.up;
        /// <summary>
        /// A negative radius means no ring is built yet. Any valid radius then differs by more than
        /// 0.02 and forces a Rebuild.
        /// </summary>
        private float radius = -1f;
        private bool visible;
        private bool failed;

        internal MjolnirGroundMarker(string name, Color color, MjolnirConfig config)
        {
            this.name = name;
            this.color = color;
            this.config = config;
        }

        internal void Show(Vector3 point, Vector3 surfaceNormal, float ringRadius)
        {
            // A zero, negative, NaN or infinite radius hides the ring instead of drawing it.
            if (failed || ringRadius <= 0f || float.IsNaN(ringRadius) || float.IsInfinity(ringRadius))
            {
                Hide();
                return;
            }

            try
            {
                if (!EnsureRenderer())
                {
                    // A false result means the graphics device is Null. EnsureRenderer has already
                    // set failed in that case.
                    return;
                }

                // A near-zero normal falls back to world up, so the ring is never built on a
                // degenerate plane.
                Vector3 stableNormal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
                // A dot product of 0.999 is an angle of about 2.6 degrees between the new and old
                // normals.
                bool changed =
                    (point - center).sqrMagnitude > RebuildDistanceSquared ||
                    Math.Abs(ringRadius - radius) > RebuildRadiusDelta ||
                    Vector3.Dot(stableNormal, normal) < 0.999f;
                // These values are stored even when nothing is rebuilt, so the next call compares
                // against this call's input, not against the last rebuilt ring.
                center = point;
                normal = stableNormal;
                radius = ringRadius;
                if (changed)
                {
                    Rebuild();
                }
                if (!visible)
                {
                    visible = true;
                    // visible caches the active state, so SetActive runs only on transitions.
                    root.SetActive(true);
                }
            }
            catch (Exception)
            {
                // Any exception disables the marker for good and releases its objects.
                failed = true;
                Dispose();
            }
        }

        internal void Hide()
        {
            // When the ring is already hidden, Hide returns without touching root or failed.
            if (!visible)
            {
                return;
            }

            visible = false;
            try
            {
                if (root != null && root)
                {
                    root.SetActive(false);
                }
            }
            catch (Exception)
            {
                // A failure while deactivating also marks the marker failed, so Show stops
                // drawing.
                failed = true;
            }
        }

        /// <summary>
        /// Clears the references in finally even if a Destroy throws. A later Show then builds a
        /// fresh renderer, unless failed is set.
        /// </summary>
        internal void Dispose()
        {
            visible = false;
            radius = -1f;
            try
            {
                if (root != null && root)
                {
                    Object.Destroy(root);
                }
                if (material != null)
                {
                    // The material is a separate object from root, so it is destroyed explicitly.
                    Object.Destroy(material);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                root = null;
                line = null;
                material = null;
            }
        }

        private bool EnsureRenderer()
        {
            if (line != null && root != null && root)
            {
                return true;
            }
            // A Null device type means nothing renders. The marker marks itself failed and never
            // creates objects.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                failed = true;
                return false;
            }

            root = new GameObject(name);
            // Survives scene loads, and is kept until Dispose destroys it.
            Object.DontDestroyOnLoad(root);
            // Starts inactive. Show activates it after the first Rebuild has placed the points.
            root.SetActive(false);
            line = root.AddComponent<LineRenderer>();
            material = MjolnirEffects.CreateMaterial();
            line.material = material;
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Segments;
            line.widthMultiplier = 0.1f;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Resetting these forces the Show that called this method to rebuild and activate the
            // new ring.
            radius = -1f;
            visible = false;
            return true;
        }

        /// <summary>
        /// 24 points on the Low preset, otherwise 48. It is read on each Rebuild, so a preset
        /// change applies on the next rebuild.
        /// </summary>
        private int Segments => config.Performance.Value == PerformancePreset.Low ? 24 : 48;

        private void Rebuild()
        {
            LineRenderer renderer = line;
            int count = Segments;
            if (renderer.positionCount != count)
            {
                renderer.positionCount = count;
            }
            // Picks a reference axis that is not nearly parallel to the normal, so the cross
            // product below does not collapse toward zero.
            Vector3 tangent = Math.Abs(Vector3.Dot(normal, Vector3.forward)) > 0.9f
                ? Vector3.right
                : Vector3.forward;
            Vector3 side = Vector3.Cross(normal, tangent).normalized;
            // side and secondSide are perpendicular to the normal and to each other, and span the
            // plane of the ring.
            Vector3 secondSide = Vector3.Cross(normal, side).normalized;
            for (int index = 0; index < count; index++)
            {
                // With 48 points each step is 7.5 degrees. loop = true joins the last point to the
                // first.
                float angle = index * Mathf.PI * 2f / count;
                Vector3 offset = side * (Mathf.Cos(angle) * radius) +
                                 secondSide * (Mathf.Sin(angle) * radius);
                renderer.SetPosition(index, center + offset + normal * SurfaceOffset);
            }
        }
    }
}
