// Stand-in for the Unity engine (colliders, Rigidbody, Physics queries), written from the add-on's calls.
// Queries run against the enabled sphere/capsule/box/mesh(bounds box) colliders of the scene and a flat
// ground plane (shaped where the game edits the terrain); bodies integrate velocity and gravity in the fixed
// step; there is no contact solver.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics API for the add-on. Colliders add themselves to a shared list when
    /// attached. Casts, overlaps and checks filter that list by layer mask, trigger setting and
    /// liveness, then ask each shape for a ray entry distance or a closest point. Ray and sphere
    /// sweeps grow each shape by the sweep radius. Capsule sweeps sample five spheres along the
    /// segment. Rigidbodies only integrate forces, gravity and damping when Simulate runs, and
    /// nothing resolves contacts or sends collision messages.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float separation { get; set; }
    }

    /// <summary>Contact data of OnCollisionEnter (the stand-in sends no contact messages).</summary>
    public class Collision
    {
        internal ContactPoint[] m_contacts = new ContactPoint[0];
        public Collider collider { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Getting material returns the shared material itself in this stub, so editing it changes
        /// every collider that shares it. Unity instead hands back an instance copied from the
        /// shared material.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => m_gameObject?.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => enabled && m_gameObject.activeInHierarchy ? WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

        internal override void OnAttached() => Physics.s_colliders.Add(this);
        internal override void OnDetached() => Physics.s_colliders.Remove(this);
        internal bool Live => m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;

        /// <summary>The point of the collider (its solid) nearest to position; position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !Cast(ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = t, normal = n, point = ray.GetPoint(t) };
            return true;
        }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        /// <summary>Entry distance of a ray (direction normalised) against this shape grown by radius; false if none or the origin is inside.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal) { t = 0f; normal = Vector3.up; return false; }
        /// <summary>A point of the shape's core and its radius (for penetration).</summary>
        internal virtual Vector3 Core(Vector3 towards, out float radius) { radius = 0f; return Closest(towards); }
        internal float MaxScale() { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 C => transform.TransformPoint(center);
        float R => radius * MaxScale();
        internal override Bounds WorldBounds() => new Bounds(C, Vector3.one * (2f * R));
        internal override Vector3 Closest(Vector3 p) { var d = p - C; return d.magnitude <= R ? p : C + d.normalized * R; }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal) => Geometry.RaySphere(o, d, C, R + radius, out t, out normal);
        internal override Vector3 Core(Vector3 towards, out float r) { r = R; return C; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var axisLocal = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Mathf.Abs(s[direction]);
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            var c = transform.TransformPoint(center);
            var axis = transform.TransformDirection(axisLocal);
            a = c - axis * half;
            b = c + axis * half;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out var a, out var b, out var r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out var a, out var b, out var r);
            var s = Geometry.ClosestOnSegment(a, b, p);
            var d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out var r);
            return Geometry.RayCapsule(o, d, a, b, r + radius, out t, out normal);
        }
        internal override Vector3 Core(Vector3 towards, out float r)
        {
            Segment(out var a, out var b, out r);
            return Geometry.ClosestOnSegment(a, b, towards);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal virtual bool Box(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            c = transform.TransformPoint(center);
            rot = transform.rotation;
            var s = transform.lossyScale;
            half = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            return true;
        }
        internal override Bounds WorldBounds()
        {
            if (!Box(out var c, out var rot, out var half)) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(c + rot * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            return b;
        }
        internal override Vector3 Closest(Vector3 p) => Box(out var c, out var rot, out var half) ? Geometry.ClosestOnBox(c, rot, half, p) : transform.position;
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            if (!Box(out var c, out var rot, out var half)) return false;
            var inv = Quaternion.Inverse(rot);
            var grow = new Vector3(radius, radius, radius);
            if (!Geometry.RayBox(inv * (o - c), inv * d, -half - grow, half + grow, out t, out var n)) return false;
            normal = rot * n;
            return true;
        }
        internal override Vector3 Core(Vector3 towards, out float r)
        {
            r = 0f;
            if (!Box(out var c, out var rot, out var half)) return transform.position;
            r = Mathf.Min(half.x, Mathf.Min(half.y, half.z));
            var shrink = half - new Vector3(r, r, r);
            return Geometry.ClosestOnBox(c, rot, shrink, towards);
        }
    }

    /// <summary>A mesh collider, queried as the box of its mesh's bounds.</summary>
    public class MeshCollider : BoxCollider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override bool Box(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            c = transform.position; rot = transform.rotation; half = Vector3.zero;
            if (sharedMesh == null) return false;
            var b = sharedMesh.bounds;
            c = transform.TransformPoint(b.center);
            var s = transform.lossyScale;
            half = Vector3.Scale(b.extents, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return true;
        }
    }

    /// <summary>
    /// The ground: the half-space below the horizontal plane through its transform's height, lowered or raised
    /// where the game has edited the terrain (offsetAt, within lowestOffset..highestOffset).
    /// </summary>
    public class TerrainCollider : Collider
    {
        public Func<Vector3, float> offsetAt;
        public float lowestOffset, highestOffset;
        float H => transform.position.y;
        float HeightAt(Vector3 p) => offsetAt != null ? H + offsetAt(p) : H;
        internal override Bounds WorldBounds() => new Bounds(new Vector3(0f, H - 50f, 0f), new Vector3(1e6f, 100f, 1e6f));
        internal override Vector3 Closest(Vector3 p) { float h = HeightAt(p); return p.y <= h ? p : new Vector3(p.x, h, p.z); }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            normal = Vector3.up;
            t = 0f;
            float top = H + radius;
            if (offsetAt == null || highestOffset - lowestOffset < 0.001f)
            {
                top += offsetAt != null ? lowestOffset : 0f;
                if (o.y <= top || d.y >= 0f) return false;
                t = (o.y - top) / -d.y;
                return true;
            }
            if (o.y <= HeightAt(o) + radius) return false;
            // Marches the part of the ray within the band of edited heights in quarter-metre steps (at most 500 m).
            float low = top + lowestOffset, high = top + highestOffset, from = 0f, to = 500f;
            if (Mathf.Abs(d.y) > 1e-6f)
            {
                float a = (high - o.y) / d.y, b = (low - o.y) / d.y;
                from = Mathf.Max(0f, Mathf.Min(a, b));
                to = Mathf.Min(to, Mathf.Max(a, b));
            }
            else if (o.y > high) return false;
            for (float s = from, last = from; s <= to + 0.25f; last = s, s += 0.25f)
            {
                if (o.y + d.y * s > HeightAt(o + d * s) + radius) continue;
                for (int i = 0; i < 10; i++)
                {
                    float mid = (last + s) * 0.5f;
                    if (o.y + d.y * mid > HeightAt(o + d * mid) + radius) last = mid; else s = mid;
                }
                t = s;
                Vector3 p = o + d * s;
                normal = new Vector3(HeightAt(p - Vector3.right * 0.25f) - HeightAt(p + Vector3.right * 0.25f), 0.5f,
                    HeightAt(p - Vector3.forward * 0.25f) - HeightAt(p + Vector3.forward * 0.25f)).normalized;
                return true;
            }
            return false;
        }
        internal override Vector3 Core(Vector3 towards, out float r) { r = 0f; return Closest(towards); }
    }

    public class Rigidbody : Component
    {
        internal Vector3 m_force;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        internal override void OnAttached() => Physics.s_bodies.Add(this);
        internal override void OnDetached() => Physics.s_bodies.Remove(this);

        /// <summary>
        /// Sets the transform at once in this stub, whereas Unity applies the move during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        /// <summary>
        /// Sets the rotation at once here, whereas Unity applies it during the next physics step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_force += force / Mathf.Max(mass, 1e-7f); break;
                case ForceMode.Acceleration: m_force += force; break;
                case ForceMode.Impulse: linearVelocity += force / Mathf.Max(mass, 1e-7f); break;
                default: linearVelocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        /// <summary>
        /// Does nothing in this stub, and no body here has a sleep state. Unity wakes a sleeping
        /// body.
        /// </summary>
        public void WakeUp() { }
        /// <summary>
        /// Does nothing in this stub, which keeps no inertia tensor. Unity recomputes the tensor
        /// from the attached colliders.
        /// </summary>
        public void ResetInertiaTensor() { }
        /// <summary>
        /// Sets the center of mass to zero in this stub. Unity recomputes it from the attached
        /// colliders.
        /// </summary>
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;

        internal void Integrate(float dt)
        {
            if (isKinematic || !m_gameObject.activeInHierarchy) { m_force = Vector3.zero; return; }
            var v = linearVelocity + (m_force + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            m_force = Vector3.zero;
            v *= Mathf.Clamp01(1f - linearDamping * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            linearVelocity = v;
            var w = Vector3.ClampMagnitude(angularVelocity * Mathf.Clamp01(1f - angularDamping * dt), maxAngularVelocity);
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            angularVelocity = w;
            transform.position += linearVelocity * dt;
            if (w.sqrMagnitude > 0f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        internal static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        internal static float s_groundHeight;
        internal static int s_groundLayer;
        static GameObject s_ground;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSimulation { get; set; } = true;

        internal static GameObject GroundObject
        {
            get
            {
                if (s_ground == null) { s_ground = new GameObject("Ground", typeof(Terrain), typeof(TerrainCollider)); Object.DontDestroyOnLoad(s_ground); }
                s_ground.transform.position = new Vector3(0f, s_groundHeight, 0f);
                s_ground.layer = Mathf.Max(0, s_groundLayer);
                s_ground.SetActive(s_groundLayer >= 0);
                return s_ground;
            }
        }

        internal static void Clear()
        {
            s_colliders.Clear(); s_bodies.Clear(); s_ignored.Clear();
            s_ground = null; s_groundHeight = 0f; s_groundLayer = 0;
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        /// <summary>
        /// Only integrates velocities and positions in this stub. Unity also detects and resolves
        /// contacts and sends collision and trigger messages.
        /// </summary>
        public static void Simulate(float step) { foreach (var b in s_bodies.ToArray()) b.Integrate(step); }
        /// <summary>
        /// Does nothing in this stub, because the queries here read transforms directly. Unity
        /// pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            // The pair is stored in argument order in this stub, so a call with the two colliders
            // swapped does not remove it. In Unity the order of the two colliders makes no
            // difference.
            if (ignore) s_ignored.Add((collider1, collider2)); else s_ignored.Remove((collider1, collider2));
        }

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            _ = GroundObject;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var found = new List<Collider>();
            for (int i = 0; i < s_colliders.Count; i++)
            {
                var c = s_colliders[i];
                if ((layerMask & (1 << c.m_gameObject.layer)) != 0 && (triggers || !c.isTrigger) && c.Live) found.Add(c);
            }
            return found;
        }

        /// <summary>All hits of a sphere of radius (0 for a ray) swept from origin; overlaps at the start come first at distance 0 when keepStartOverlaps.</summary>
        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool keepStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (var c in Candidates(layerMask, q))
            {
                if (c.Cast(origin, d, radius, out float t, out Vector3 n))
                {
                    if (t <= maxDistance) hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
                }
                else if (keepStartOverlaps && (c.Closest(origin) - origin).sqrMagnitude <= radius * radius)
                    hits.Add(new RaycastHit { m_Collider = c, distance = 0f, normal = -d, point = Vector3.zero });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Hits come sorted nearest first in this stub, because Sweep sorts them. Unity returns the
        /// All and NonAlloc results in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>A capsule sweep as the sweeps of spheres along its segment, nearest hit per collider.</summary>
        static List<RaycastHit> CapsuleSweep(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            const int samples = 5;
            for (int i = 0; i < samples; i++)
                foreach (var h in Sweep(Vector3.Lerp(point1, point2, i / (samples - 1f)), radius, direction, maxDistance, layerMask, q, true))
                    if (!best.TryGetValue(h.collider, out var old) || h.distance < old.distance) best[h.collider] = h;
            return best.Values.OrderBy(h => h.distance).ToList();
        }
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>Colliders within radius of the segment a-b (a sphere when a == b).</summary>
        static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).FindAll(c => Geometry.SegmentDistance(c, a, b, out _, out _) <= radius);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>How far and along which direction colliderA (placed at positionA/rotationA) must move to leave colliderB.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // positionB and rotationB are ignored in this stub, so colliderB is used where its
            // transform currently stands. Unity places colliderB at those arguments for the test.
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            var ta = colliderA.transform;
            Vector3 oldPos = ta.position; Quaternion oldRot = ta.rotation;
            ta.SetPositionAndRotation(positionA, rotationA);
            try
            {
                var core = colliderA.Core(colliderB.transform.position, out float ra);
                for (int i = 0; i < 4; i++) core = colliderA.Core(colliderB.Closest(core), out ra);
                var onB = colliderB.Closest(core);
                var gap = core - onB;
                if (gap.sqrMagnitude > 1e-10f)
                {
                    if (gap.magnitude >= ra) return false;
                    direction = gap.normalized;
                    distance = ra - gap.magnitude;
                    return true;
                }
                var b = colliderB.bounds;
                var outward = core - b.center;
                direction = outward.sqrMagnitude > 1e-10f ? outward.normalized : Vector3.up;
                colliderB.Cast(core + direction * (b.size.magnitude + 1f), -direction, 0f, out float t, out _);
                distance = b.size.magnitude + 1f - t + ra;
                return true;
            }
            finally { ta.SetPositionAndRotation(oldPos, oldRot); }
        }
    }

    /// <summary>Shape math shared by the colliders and queries.</summary>
    internal static class Geometry
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public static Vector3 ClosestOnBox(Vector3 c, Quaternion rot, Vector3 half, Vector3 p)
        {
            var l = Quaternion.Inverse(rot) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return c + rot * l;
        }

        /// <summary>Distance from segment a-b to the collider's solid (alternating closest points; exact for convex shapes).</summary>
        public static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onCollider)
        {
            onSegment = ClosestOnSegment(a, b, c.bounds.center);
            onCollider = c.Closest(onSegment);
            for (int i = 0; i < 6 && a != b; i++)
            {
                onSegment = ClosestOnSegment(a, b, onCollider);
                onCollider = c.Closest(onSegment);
            }
            return (onSegment - onCollider).magnitude;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            normal = (o + d * t - c).normalized;
            return true;
        }

        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.MaxValue; normal = Vector3.up;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;
            bool hit = false;
            foreach (var end in new[] { a, b })
                if (RaySphere(o, d, end, r, out float ts, out var ns) && ts < t) { t = ts; normal = ns; hit = true; }
            var axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                var w = o - a;
                var dp = d - axis * Vector3.Dot(d, axis);
                var wp = w - axis * Vector3.Dot(w, axis);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(wp, dp), qc = wp.sqrMagnitude - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float s = Vector3.Dot(w + d * tc, axis);
                    if (tc >= 0f && s >= 0f && s <= len && tc < t)
                    {
                        t = tc; hit = true;
                        normal = (wp + dp * tc).normalized;
                    }
                }
            }
            return hit;
        }

        /// <summary>Slab test of a ray against an axis-aligned box; false when the origin is inside or the box is missed.</summary>
        public static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || axis < 0) return false;
            t = tmin;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = n;
            return true;
        }
    }
}
