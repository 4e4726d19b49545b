// Stand-in for the Unity engine (Physics queries, Collider, BoxCollider, RaycastHit, LayerMask): plain working replacement, not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // World axis-aligned box; empty when the collider is disabled or its object inactive, as Unity's.
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds() : default;

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The box of the local-space box's eight corners in world space.
        internal Bounds BoxToWorld(Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var b = new Bounds(transform.TransformPoint(center - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                b.Encapsulate(transform.TransformPoint(center + corner));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Rays here are tested against the axis-aligned box around the rotated box. A turned
        /// BoxCollider can therefore be hit near its corners where Unity, which tests the oriented
        /// box itself, would miss.
        /// </summary>
        internal override Bounds WorldBounds() => BoxToWorld(center, size);
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction.normalized, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Cast(start, d.normalized, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        /// <summary>
        /// Only GetIgnoreCollision reads these pairs. This stub simulates no contacts for them to
        /// suppress, whereas in Unity they stop the two colliders from colliding.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_ignored.Add(Key(collider1, collider2));
            else s_ignored.Remove(Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignored.Contains(Key(collider1, collider2));

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>
        /// Has no Unity counterpart. It empties the static pair set, which otherwise keeps every
        /// pair for the life of the process.
        /// </summary>
        internal static void ResetIgnored() => s_ignored.Clear();

        // Nearest hit of the ray against the world boxes of enabled colliders on active objects in the mask.
        // A collider the ray starts inside is not hit, as in Unity.
        private static bool Cast(Vector3 origin, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (dir == Vector3.zero) return false;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            bool found = false;
            float best = maxDistance;
            foreach (GameObject go in GameObject.s_live)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go._components)
                {
                    if (!(c is Collider col) || col._destroyed || !col.enabled || (col.isTrigger && !triggers)) continue;
                    if (!HitBox(col.WorldBounds(), origin, dir, out float t, out Vector3 normal) || t > best) continue;
                    best = t;
                    found = true;
                    hitInfo = new RaycastHit { collider = col, distance = t, point = origin + dir * t, normal = normal };
                }
            }
            return found;
        }

        // Slab test; t is the entry distance.
        private static bool HitBox(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 lo = b.min, hi = b.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float la = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
                float ha = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (System.Math.Abs(da) < 1e-9f)
                {
                    if (oa < la || oa > ha) return false;
                    continue;
                }
                float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin)
                {
                    tMin = t1;
                    float s = da > 0f ? -1f : 1f;
                    normal = axis == 0 ? new Vector3(s, 0f, 0f) : axis == 1 ? new Vector3(0f, s, 0f) : new Vector3(0f, 0f, s);
                }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (tMin < 0f) return false;
            t = tMin;
            return true;
        }
    }
}
