// Stand-in for the engine (Unity): transforms (the parent/child tree, local and world placement) and UI rect transforms.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, System.Collections.IEnumerable
    {
        /// <summary>
        /// Each transform keeps only its local position, rotation and scale, a parent link and an
        /// ordered child list. Every world value (position, rotation, lossyScale, the matrices and
        /// the point conversions) is worked out on each read by walking up parentRef. Setters of
        /// world values turn them into local ones through the parent. SetParent moves the transform
        /// between child lists, can put back the world placement it had before, and then calls
        /// GameObject.Settle. RectTransform derives its local x and y from its anchors, pivot and
        /// anchoredPosition inside the parent's rect, so writing localPosition shifts
        /// anchoredPosition instead of storing them.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator() { for (int i = 0; i < childCount; i++) yield return GetChild(i); }

        internal Transform parentRef;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public virtual Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = value;
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Transform parent => parentRef;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRef != null) t = t.parentRef;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        // Like the engine's, exact only while no rotated parent is scaled unevenly.
        public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentRef == null ? own : parentRef.localToWorldMatrix * own;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentRef == null ? p : parentRef.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentRef == null ? position : parentRef.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        // Divides by the scale; a zero scale gives zero on that axis.
        private static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentRef)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: " + parent.name + " is under " + name + "; left where it was");
                return;
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            if (parentRef != null) parentRef.children.Remove(this);
            parentRef = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                localScale = parent == null ? ws : Unscale(ws, parent.lossyScale);
                position = wp;
            }
            GameObject.Settle(gameObjectRef);
        }

        // True for this transform itself and for anything under the given one.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentRef)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            // A transform without a parent is left where it is in this stub, whereas the engine
            // moves a root transform to the end of the scene's list of root objects.
            if (parentRef == null) return;
            parentRef.children.Remove(this);
            parentRef.children.Add(this);
        }

        // Each part of the path ('/' between) names a direct child; the first child of that name is taken.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in at.children)
                {
                    if (!child.destroyed && child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                at = next;
            }
            return at;
        }
    }

    // A transform laid out inside its parent's rectangle: anchors (fractions of the parent rect), offsets from them and a pivot.
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        // The parent's rect in the parent's own space; without a rect parent, a point at the origin.
        private Rect ParentRect => parentRef is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // In this transform's own space: the pivot sits at the origin.
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = (anchorMax.x - anchorMin.x) * p.width + sizeDelta.x;
                float h = (anchorMax.y - anchorMin.y) * p.height + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // The pivot's place in the parent's space follows from the layout; setting it moves anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                Rect p = ParentRect;
                float x = p.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * p.width + anchoredPosition.x;
                float y = p.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * p.height + anchoredPosition.y;
                return new Vector3(x, y, localPositionValue.z);
            }
            set
            {
                Vector3 now = localPosition;
                anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
                localPositionValue.z = value.z;
            }
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("GetWorldCorners: the array must hold at least four corners");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }
}
