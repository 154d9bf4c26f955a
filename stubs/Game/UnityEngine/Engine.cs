// Stand-in for Unity's engine services the mod calls: Time, Random, physics (ray casts against
// the level's ground pieces), Rigidbody, colliders, renderers, materials, Camera and Animator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Random
    {
        internal static System.Random Rng = new System.Random();
        public static float value => (float)Rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>The int overload excludes max.</summary>
        public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { var a = value * 2f * Mathf.PI; var r = Mathf.Sqrt(value); return new Vector2(Mathf.Sin(a) * r, (float)Math.Cos(a) * r); }
        }
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum HumanBodyBones { Hips = 0, Head = 10, Jaw = 23 }

    public class Material : Object { public Material(string n) { name = n; } }
    public class PhysicMaterial : Object { public PhysicMaterial(string n) { name = n; } }

    /// <summary>An axis-aligned box; ground pieces are boxes of no height.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public Vector3 Min, Max;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public Transform Jaw;
        /// <summary>
        /// Only the Jaw bone gives a Transform here and every other bone gives null, whereas Unity
        /// returns the mapped bone of a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => bone == HumanBodyBones.Jaw ? Jaw : null;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        /// <summary>Acceleration gathered this frame; the host applies and clears it.</summary>
        public Vector3 Accumulated;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Impulse is added to velocity unchanged, and Force is gathered the same way as
        /// Acceleration, so mass counts as 1 here; Unity divides both Force and Impulse by the
        /// body's mass.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange || mode == ForceMode.Impulse) velocity += f;
            else Accumulated += f;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Raycast(origin, dir, out _, maxDistance, layerMask, q);

        /// <summary>
        /// layerMask is ignored here, whereas Unity skips colliders whose layer is not in the mask;
        /// a ray starting inside a box hits it at distance 0 here, while Unity reports no hit for a
        /// collider that contains the origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            dir = dir.normalized;
            float best = float.MaxValue;
            foreach (var c in Colliders())
            {
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (Slab(origin, dir, c.Min, c.Max, out float t) && t <= maxDistance && t < best)
                {
                    best = t;
                    // The normal is always Vector3.up in this stub, unlike Unity, which gives the
                    // normal of the surface that was hit.
                    hit = new RaycastHit { point = origin + dir * t, distance = t, collider = c, normal = Vector3.up };
                }
            }
            return best < float.MaxValue;
        }

        static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float lo = 0f, hi = float.MaxValue;
            t = 0f;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (os[i] < mins[i] || os[i] > maxs[i]) return false; continue; }
                float a = (mins[i] - os[i]) / ds[i], b = (maxs[i] - os[i]) / ds[i];
                if (a > b) (a, b) = (b, a);
                lo = Math.Max(lo, a); hi = Math.Min(hi, b);
                if (lo > hi) return false;
            }
            t = lo;
            return true;
        }

        /// <summary>Every enabled collider of an active object.</summary>
        static IEnumerable<Collider> Colliders()
        {
            foreach (var go in StandIn.World.Objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.GetComponents<Collider>())
                        if (c.enabled) yield return c;
        }

        /// <summary>The level's ground pieces: the colliders that are not triggers.</summary>
        internal static IEnumerable<Collider> Ground() => Colliders().Where(c => !c.isTrigger);
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit { public Vector3 position; public float distance; }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>The walkable area is the top of the level's ground pieces.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var c in Physics.Ground())
            {
                var q = new Vector3(Mathf.Clamp(p.x, c.Min.x, c.Max.x), c.Max.y, Mathf.Clamp(p.z, c.Min.z, c.Max.z));
                float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = q, distance = d }; }
            }
            return best < float.MaxValue;
        }

        /// <summary>A straight path; complete when both ends are on ground.</summary>
        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            // Always returns true with a straight two-corner path and ignores areaMask, whereas
            // Unity routes around the mesh and returns false when no path is found.
            path.corners = new[] { from, to };
            bool onGround = SamplePosition(from, out _, 0.05f, areaMask) && SamplePosition(to, out _, 0.05f, areaMask);
            path.status = onGround ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }
}
