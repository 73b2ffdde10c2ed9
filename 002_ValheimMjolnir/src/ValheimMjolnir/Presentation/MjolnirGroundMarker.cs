/*
 * A ground ring drawn as a looped LineRenderer lying in the plane of a surface normal. Show
 * creates the renderer on first use, recomputes the ring points only when the center, radius or
 * normal has moved enough, and then activates the ring. Hide only deactivates it, while Dispose
 * destroys the object and its material. Any exception sets failed, and from then on Show only
 * hides, so the marker never tries again.
 */
using System;
using ValheimMjolnir.Configuration;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirGroundMarker
    {
        private const float SurfaceOffset = 0.08f;
        /// <summary>
        /// This is a squared distance, so the center must move more than 0.02 units before the
        /// points are recomputed.
        /// </summary>
        private const float RebuildDistanceSquared = 0.0004f;
        private const float RebuildRadiusDelta = 0.02f;

        private readonly string name;
        private readonly Color color;
        private readonly MjolnirConfig config;
        private GameObject root;
        private LineRenderer line;
        private Material material;
        private Vector3 center;
        private Vector3 normal = Vector3.up;
        /// <summary>
        /// A radius of -1 differs from every valid radius by more than 0.02, so the first Show
        /// always rebuilds.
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

        /// <summary>
        /// The ring uses 48 segments normally and 24 on Low; Rebuild resizes the line if the preset
        /// changed since the renderer was made.
        /// </summary>
        private int Segments => config.Performance.Value != PerformancePreset.Low ? 48 : 24;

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
                    return;
                }

                // A near-zero normal falls back to world up, so the ring plane is always defined.
                Vector3 safeNormal = surfaceNormal.sqrMagnitude > 0.001f
                    ? surfaceNormal.normalized
                    : Vector3.up;
                // A dot product below 0.999 means the normal turned by more than about 2.6
                // degrees.
                bool needsRebuild = (point - center).sqrMagnitude > RebuildDistanceSquared
                    || Math.Abs(ringRadius - radius) > RebuildRadiusDelta
                    || Vector3.Dot(safeNormal, normal) < 0.999f;
                center = point;
                normal = safeNormal;
                radius = ringRadius;
                if (needsRebuild)
                {
                    Rebuild();
                }

                if (!visible)
                {
                    visible = true;
                    root.SetActive(true);
                }
            }
            catch (Exception)
            {
                // A failed Show destroys the marker's objects, and later calls only hide.
                failed = true;
                Dispose();
            }
        }

        internal void Hide()
        {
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
                // A failure while hiding marks the marker failed but leaves its objects for
                // Dispose.
                failed = true;
            }
        }

        internal void Dispose()
        {
            visible = false;
            radius = -1f;
            try
            {
                if (root != null && root)
                {
                    UnityEngine.Object.Destroy(root);
                }

                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // References are cleared in finally, so EnsureRenderer builds fresh objects even
                // if destruction threw.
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

            // Headless processes have no graphics device; no visuals are created there.
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                failed = true;
                return false;
            }

            root = new GameObject(name);
            // DontDestroyOnLoad keeps the ring across scene loads, so only Dispose removes it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            // The root starts inactive with visible false, so the first Show performs the
            // activation.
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
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            radius = -1f;
            visible = false;
            return true;
        }

        private void Rebuild()
        {
            int segments = Segments;
            if (line.positionCount != segments)
            {
                line.positionCount = segments;
            }

            // The reference axis avoids one nearly parallel to the normal, which would make the
            // cross product almost zero.
            Vector3 reference = Mathf.Abs(Vector3.Dot(normal, Vector3.forward)) > 0.9f
                ? Vector3.right
                : Vector3.forward;
            Vector3 tangent = Vector3.Cross(normal, reference).normalized;
            // Tangent and bitangent form a unit pair perpendicular to the normal, so the circle
            // lies flat on the surface.
            Vector3 bitangent = Vector3.Cross(normal, tangent).normalized;
            for (int index = 0; index < segments; index++)
            {
                // With 48 segments each step is 7.5 degrees, and loop joins the last point back to
                // the first.
                float angle = index * Mathf.PI * 2f / segments;
                Vector3 offset = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
                // Each point is lifted 0.08 along the normal so it sits above the surface.
                line.SetPosition(index, center + offset * radius + normal * SurfaceOffset);
            }
        }
    }
}
