// Stand-in for the engine (Unity): physics bodies, colliders, joints and queries.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every ray, line and box cast runs through CastBox, and every sphere or box overlap runs
    /// through OverlapSphereList or OverlapBoxList. Each of these calls Candidates afresh, which
    /// finds the live colliders through Object.FindObjectsByType, and then tests each one's
    /// TryGetWorldBounds box. A turned query box is first widened to the axis-aligned box around it
    /// by AxisExtents. NonAlloc variants copy the list into the caller's array through Fill,
    /// keeping only as many as fit, and return that count. Gravity and the two sets of ignored
    /// pairs are static, so every caller shares one copy of them.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    // Queries test against each live, enabled collider's axis-aligned world bounds. Nothing is
    // simulated. Like the engine, a ray (or swept box) that starts inside a collider does not hit it.
    public static partial class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Collider pairs told to ignore each other (this only holds the wish: nothing collides here).
        public static HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();

        // Layer pairs that do not collide, as pairs with the lower layer first.
        public static HashSet<(int, int)> ignoredLayerPairs = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                ignoredPairs.Add((collider1, collider2));
            }
            else
            {
                ignoredPairs.Remove((collider1, collider2));
                ignoredPairs.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return ignoredLayerPairs.Contains((System.Math.Min(layer1, layer2), System.Math.Max(layer1, layer2)));
        }

        // --- rays ---

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastBox(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastBox(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastBox(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(CastBox(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results,
            Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(CastBox(center, AxisExtents(halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // --- overlaps ---

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSphereList(position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapBoxList(center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapBoxList(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Count > 0;
        }

        // --- the tests behind them ---

        // The live colliders a query may meet: enabled, on an active object, in the mask, and
        // not a trigger when triggers are ignored (UseGlobal hits triggers, the engine's default).
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c == null || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if ((layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                if (!c.TryGetWorldBounds(out _))
                {
                    continue;
                }
                list.Add(c);
            }
            return list;
        }

        // A box of the given half size (zero for a ray) moved from origin along direction, against
        // each collider's bounds grown by that half size. Nearest first.
        internal static List<RaycastHit> CastBox(Vector3 origin, Vector3 half, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude <= 0f || maxDistance < 0f)
            {
                return hits;
            }
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, query))
            {
                c.TryGetWorldBounds(out Bounds b);
                Vector3 min = b.min - half;
                Vector3 max = b.max + half;
                if (RayBox(origin, dir, min, max, out float t, out Vector3 normal) && t <= maxDistance)
                {
                    Vector3 point = origin + dir * t;
                    if (half != Vector3.zero)
                    {
                        // The touching point lies on the collider's own bounds.
                        point = ClosestOnBox(point, b.min, b.max);
                    }
                    hits.Add(new RaycastHit { point = point, normal = normal, distance = t, collider = c });
                }
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        // Slab test. False when the box is missed, behind, or the origin is already inside it.
        internal static bool RayBox(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float enter, out Vector3 normal)
        {
            enter = 0f;
            normal = Vector3.zero;
            float tNear = float.NegativeInfinity;
            float tFar = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = Axis(origin, i), d = Axis(dir, i), lo = Axis(min, i), hi = Axis(max, i);
                if (d == 0f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                if (t1 > t2)
                {
                    float s = t1; t1 = t2; t2 = s;
                }
                if (t1 > tNear)
                {
                    tNear = t1;
                    axis = i;
                }
                if (t2 < tFar)
                {
                    tFar = t2;
                }
                if (tNear > tFar)
                {
                    return false;
                }
            }
            if (axis < 0 || tNear < 0f || tFar < 0f)
            {
                return false;
            }
            enter = tNear;
            float side = Axis(dir, axis) > 0f ? -1f : 1f;
            normal = axis == 0 ? new Vector3(side, 0f, 0f) : axis == 1 ? new Vector3(0f, side, 0f) : new Vector3(0f, 0f, side);
            return true;
        }

        private static float Axis(Vector3 v, int i)
        {
            return i == 0 ? v.x : i == 1 ? v.y : v.z;
        }

        internal static Vector3 ClosestOnBox(Vector3 p, Vector3 min, Vector3 max)
        {
            return new Vector3(
                Mathf.Clamp(p.x, min.x, max.x),
                Mathf.Clamp(p.y, min.y, max.y),
                Mathf.Clamp(p.z, min.z, max.z));
        }

        // The half size along the world axes of a box with the given half size turned by rotation.
        internal static Vector3 AxisExtents(Vector3 half, Quaternion rotation)
        {
            Vector3 x = rotation * new Vector3(half.x, 0f, 0f);
            Vector3 y = rotation * new Vector3(0f, half.y, 0f);
            Vector3 z = rotation * new Vector3(0f, 0f, half.z);
            return new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        }

        internal static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
            {
                c.TryGetWorldBounds(out Bounds b);
                if ((ClosestOnBox(position, b.min, b.max) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        internal static List<Collider> OverlapBoxList(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 half = AxisExtents(halfExtents, orientation);
            Vector3 min = center - half;
            Vector3 max = center + half;
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
            {
                c.TryGetWorldBounds(out Bounds b);
                Vector3 bMin = b.min, bMax = b.max;
                if (bMin.x <= max.x && bMax.x >= min.x && bMin.y <= max.y && bMax.y >= min.y && bMin.z <= max.z && bMax.z >= min.z)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null)
            {
                return 0;
            }
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }
    }
}
