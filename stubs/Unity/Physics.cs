/*
 * Stand-in for the Unity engine's physics (Rigidbody, Collider, Physics queries), scene list
 * (UnityEngine.SceneManagement) and Unity.Mathematics' half types. Bodies keep their pose and
 * velocities; colliders are boxes; Physics.Raycast, Linecast and OverlapBox test those boxes.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        /// <summary>
        /// This is always the object's position here, so GetPointVelocity spins about the pivot.
        /// Unity uses the body's real centre of mass, which can be offset from it.
        /// </summary>
        public Vector3 worldCenterOfMass => position;
        public void MovePosition(Vector3 to) => position = to;
        public void MoveRotation(Quaternion to) => rotation = to;
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    /// <summary>An axis-aligned box at the object's position, of the given size.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position, size);
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Solid(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude))
            {
                if (!c.enabled || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            direction = direction.normalized;
            bool any = false;
            foreach (Collider c in Solid(layerMask, triggers))
            {
                // A ray that starts inside a box hits it at distance 0 here, because Slab starts
                // near at 0. Unity's raycasts do not detect colliders that contain the origin.
                if (!Slab(c.bounds, origin, direction, out float at, out Vector3 normal) || at > maxDistance) continue;
                if (any && at >= hit.distance) continue;
                any = true;
                hit = new RaycastHit { point = origin + direction * at, normal = normal, distance = at, collider = c };
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers) => Raycast(origin, direction, out _, maxDistance, layerMask, triggers);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, triggers);

        /// <summary>
        /// The orientation argument is ignored, so the query box stays axis-aligned, unlike
        /// Unity's.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results,
            Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        {
            int n = 0;
            Bounds box = new Bounds(center, halfExtents * 2f);
            foreach (Collider c in Solid(layerMask, triggers))
            {
                Bounds b = c.bounds;
                if (n < results.Length && b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y
                    && b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z) results[n++] = c;
            }
            return n;
        }

        // Entry distance of a ray into a box, with the face it enters through.
        private static bool Slab(Bounds b, Vector3 o, Vector3 d, out float near, out Vector3 normal)
        {
            near = 0f;
            float far = float.MaxValue;
            normal = Vector3.up;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-8f)
                {
                    if (oo[i] < lo[i] || oo[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                float enter = Math.Min(t1, t2), leave = Math.Max(t1, t2);
                if (enter > near)
                {
                    near = enter;
                    float s = -Math.Sign(dd[i]);
                    normal = new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
                }
                far = Math.Min(far, leave);
                if (near > far) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scene paths in build order.</summary>
        public static readonly List<string> Scenes = new List<string>();
        public static int sceneCountInBuildSettings => Scenes.Count;
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < SceneManager.Scenes.Count ? SceneManager.Scenes[buildIndex] : string.Empty;
    }
}

namespace Unity.Mathematics
{
    public struct half
    {
        /// <summary>
        /// Keeps the full float, while Unity.Mathematics' half rounds the value to 16-bit
        /// precision.
        /// </summary>
        private readonly float _value;
        public half(float value) { _value = value; }
        public static explicit operator half(float value) => new half(value);
        public static implicit operator float(half value) => value._value;
    }

    public struct half2
    {
        public half x, y;
        public half2(half x, half y) { this.x = x; this.y = y; }
    }
}
