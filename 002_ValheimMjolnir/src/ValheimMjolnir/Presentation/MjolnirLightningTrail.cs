/*
 * Builds jagged lightning polylines and draws them with pooled arc objects. Spawn walks randomly
 * from an origin along a direction, while SpawnBetween wanders between two fixed endpoints. Both
 * fill the shared PointBuffer and hand it to an arc taken from the pool by Acquire. Arcs come back
 * through Release, which keeps at most 128 hidden for reuse, or drop out of tracking through
 * Forget. One additive material is created lazily and shared with the flight path lines, and
 * DisposePool destroys every arc along with that material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>Pools line-based lightning bolt arcs.</summary>
    internal static class MjolnirLightningTrail
    {
        private const int MaximumPooledArcs = 128;
        /// <summary>
        /// Inactive arcs ready for reuse; an entry may have been destroyed in the meantime, and
        /// Acquire skips such entries.
        /// </summary>
        private static readonly Stack<MjolnirLightningTrailArc> Pool = new Stack<MjolnirLightningTrailArc>();
        private static readonly List<MjolnirLightningTrailArc> Active = new List<MjolnirLightningTrailArc>();
        /// <summary>
        /// Overwritten by every spawn call.
        /// </summary>
        private static readonly Vector3[] PointBuffer = new Vector3[LightningTrailPolicy.MaximumPointCount];
        private static Material sharedMaterial;
        internal static int ActiveCount { get { return Active.Count; } }

        internal static MjolnirLightningTrailArc Spawn(Vector3 origin, Vector3 direction, float length, in MjolnirBoltSpec spec)
        {
            // Also rejects a near-zero length or direction, which would give degenerate spacing or
            // a failed normalize.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || length <= 0.01f || direction.sqrMagnitude < 0.000001f)
                return null;

            // At least 3 points, so every bolt has at least one interior bend.
            int points = Mathf.Clamp(spec.Points, 3, LightningTrailPolicy.MaximumPointCount);
            BuildBolt(origin, direction.normalized, length, points, spec.Wander);
            MjolnirLightningTrailArc arc = Acquire();
            arc.Draw(PointBuffer, points, spec);
            return arc;
        }

        internal static MjolnirLightningTrailArc SpawnBetween(Vector3 from, Vector3 to, in MjolnirBoltSpec spec)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (to - from).sqrMagnitude < 0.0001f)
                return null;
            int points = Mathf.Clamp(spec.Points, 3, LightningTrailPolicy.MaximumPointCount);
            BuildBoltBetween(from, to, points, spec.Wander);
            MjolnirLightningTrailArc arc = Acquire();
            arc.Draw(PointBuffer, points, spec);
            return arc;
        }

        /// <summary>
        /// A random walk in which each step nudges the direction sideways by up to wander, pulls it
        /// 14% back toward forward, and advances 0.5 to 1.55 spacings. The end is not pinned, and
        /// the walked distance averages about 1.025 × length.
        /// </summary>
        private static void BuildBolt(Vector3 origin, Vector3 forward, float length, int points, float wander)
        {
            Basis(forward, out Vector3 right, out Vector3 up);
            float spacing = length / (points - 1);
            Vector3 direction = forward;
            Vector3 position = origin;
            PointBuffer[0] = origin;
            for (int index = 1; index < points; index++)
            {
                Vector3 lateral = right * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f);
                direction = Vector3.Normalize(Vector3.Lerp(direction + lateral * wander, forward, 0.14f));
                position += direction * (spacing * Random.Range(0.5f, 1.55f));
                Vector3 point = position;
                // About 14% of interior points get an extra sideways kink; it moves only that
                // point, not the walk that follows.
                if (index < points - 1 && Random.value < 0.14f)
                {
                    point += (right * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * (spacing * LightningTrailPolicy.KinkStrength(Random.value));
                }
                PointBuffer[index] = point;
            }
        }

        /// <summary>
        /// Unlike BuildBolt, both endpoints are fixed. The sideways offset gathers random kicks of
        /// up to wander × spacing and decays by 0.7 per step, giving a smooth drift, then is scaled
        /// by sin(progress × π) so it vanishes at the ends; with 5 points the interior factors are
        /// 0.71, 1 and 0.71.
        /// </summary>
        private static void BuildBoltBetween(Vector3 from, Vector3 to, int points, float wander)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // length is positive here because SpawnBetween rejects endpoints less than 0.01 apart.
            Basis(delta / length, out Vector3 right, out Vector3 up);
            float spacing = length / (points - 1); Vector3 lateral = Vector3.zero; PointBuffer[0] = from; PointBuffer[points - 1] = to;
            for (int index = 1; index < points - 1; index++) { float progress = index / (float)(points - 1); lateral += (right * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * (wander * spacing); lateral *= 0.7f; PointBuffer[index] = Vector3.Lerp(from, to, progress) + lateral * Mathf.Sin(progress * Mathf.PI); }
        }
        private static void Basis(Vector3 forward, out Vector3 right, out Vector3 up)
        {
            // The helper axis changes when forward is nearly vertical, so the perpendicular frame
            // never collapses.
            right = Vector3.Cross(forward, Mathf.Abs(forward.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            up = Vector3.Cross(forward, right).normalized;
        }

        private static MjolnirLightningTrailArc Acquire()
        {
            while (Pool.Count > 0)
            {
                // Entries that Unity has already destroyed compare equal to null and are
                // discarded.
                MjolnirLightningTrailArc pooled = Pool.Pop();
                if (pooled != null)
                {
                    pooled.gameObject.SetActive(true);
                    Active.Add(pooled);
                    return pooled;
                }
            }

            var arc = new GameObject("Jalledex_Mjolnir_FlightTrailArc").AddComponent<MjolnirLightningTrailArc>();
            arc.Build(SharedMaterial());
            Active.Add(arc);
            return arc;
        }

        /// <summary>
        /// Stops tracking an arc without pooling or destroying it.
        /// </summary>
        internal static void Forget(MjolnirLightningTrailArc arc) { Active.Remove(arc); }

        internal static void Release(MjolnirLightningTrailArc arc)
        {
            if (arc == null) return;
            Active.Remove(arc);
            // Once 128 arcs are pooled, a released arc is destroyed instead of kept.
            if (Pool.Count >= MaximumPooledArcs)
            {
                Object.Destroy(arc.gameObject);
                return;
            }
            arc.gameObject.SetActive(false);
            Pool.Push(arc);
        }

        private static Material SharedMaterial()
        {
            if (sharedMaterial != null) return sharedMaterial;

            Material material = MjolnirEffects.CreateMaterial();
            material.name = "Jalledex_Mjolnir_FlightTrailMaterial";
            material.SetFloat("_Mode", 4f);
            // SrcAlpha with One gives additive blending, and with depth writes off the bolts
            // brighten what lies behind them without hiding it; queue 3000 is Unity's transparent
            // queue.
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.One);
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            material.renderQueue = 3000;
            sharedMaterial = material;
            return sharedMaterial;
        }

        internal static Material FlightPathMaterial()
        {
            return SharedMaterial();
        }

        internal static void DisposePool()
        {
            // Destroys active and pooled arcs alike, then the shared material, which the flight
            // path lines also use; the next spawn creates a new material.
            for (int index = 0; index < Active.Count; index++)
            {
                MjolnirLightningTrailArc arc = Active[index];
                if (arc != null) Object.Destroy(arc.gameObject);
            }
            Active.Clear();
            while (Pool.Count > 0)
            {
                MjolnirLightningTrailArc arc = Pool.Pop();
                if (arc != null) Object.Destroy(arc.gameObject);
            }
            if (sharedMaterial != null)
            {
                Object.Destroy(sharedMaterial);
                sharedMaterial = null;
            }
        }
    }

    /// <summary>
    /// Per-bolt settings passed by in reference; Points is clamped to 3..MaximumPointCount when a
    /// bolt is spawned.
    /// </summary>
    internal readonly struct MjolnirBoltSpec
    {
        internal MjolnirBoltSpec(int points, float wander, float coreWidth, float glowScale, float brightness, float lifetime, float flickerRate)
        {
            Points = points;
            Wander = wander;
            CoreWidth = coreWidth;
            GlowScale = glowScale;
            Brightness = brightness;
            Lifetime = lifetime;
            FlickerRate = flickerRate;
        }

        internal int Points { get; }
        internal float Wander { get; }
        internal float CoreWidth { get; }
        internal float GlowScale { get; }
        internal float Brightness { get; }
        internal float Lifetime { get; }
        internal float FlickerRate { get; }
    }
}
