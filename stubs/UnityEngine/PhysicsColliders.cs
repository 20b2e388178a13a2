// Stand-in for the engine (Unity): colliders, which are only their shapes' plain world bounds here.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public float contactOffset = 0.01f;
        public LayerMask includeLayers;
        public LayerMask excludeLayers;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The axis-aligned world box around the shape; empty when disabled, inactive or shapeless.
        public Bounds bounds
        {
            get
            {
                if (!enabled || gameObject == null || !gameObject.activeInHierarchy || !TryGetWorldBounds(out Bounds b))
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            // In this stub the closest point is found on the collider's world bounds box; Unity's
            // ClosestPoint uses the actual box, sphere, capsule or convex mesh shape.
            Bounds b = bounds;
            return Physics.ClosestOnBox(position, b.min, b.max);
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            return Physics.ClosestOnBox(position, b.min, b.max);
        }

        // This collider alone, whatever its layer.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || ray.direction.sqrMagnitude <= 0f || !TryGetWorldBounds(out Bounds b))
            {
                return false;
            }
            // In this stub the ray is tested against the collider's world bounds box; Unity's
            // Collider.Raycast tests the actual shape, so spheres, capsules, meshes and rotated
            // boxes can hit here where they would miss there.
            Vector3 dir = ray.direction.normalized;
            if (!Physics.RayBox(ray.origin, dir, b.min, b.max, out float t, out Vector3 normal) || t > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit { point = ray.origin + dir * t, normal = normal, distance = t, collider = this };
            return true;
        }

        // The shape's box in the collider's own space; false when it has no shape.
        internal virtual bool TryGetLocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
            return false;
        }

        internal virtual bool TryGetWorldBounds(out Bounds worldBounds)
        {
            if (!TryGetLocalBox(out Vector3 center, out Vector3 size))
            {
                worldBounds = new Bounds(transform.position, Vector3.zero);
                return false;
            }
            worldBounds = WorldBox(transform, center, size);
            return true;
        }

        // The world box around a local box's eight corners placed by the transform.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                Vector3 local = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                Vector3 p = t.TransformPoint(local);
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool TryGetLocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool TryGetLocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = Vector3.one * (radius * 2f);
            return true;
        }

        // A sphere stays round: its radius grows with the largest scale.
        internal override bool TryGetWorldBounds(out Bounds worldBounds)
        {
            Vector3 scale = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            worldBounds = new Bounds(transform.TransformPoint(center), Vector3.one * (r * 2f));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;   // 0 = x, 1 = y, 2 = z

        internal override bool TryGetLocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            float across = radius * 2f;
            float along = Mathf.Max(height, across);
            s = direction == 0 ? new Vector3(along, across, across)
                : direction == 2 ? new Vector3(across, across, along)
                : new Vector3(across, along, across);
            return true;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override bool TryGetLocalBox(out Vector3 c, out Vector3 s)
        {
            if (sharedMesh == null)
            {
                c = Vector3.zero;
                s = Vector3.zero;
                return false;
            }
            Bounds b = sharedMesh.bounds;
            c = b.center;
            s = b.size;
            return true;
        }
    }
}
