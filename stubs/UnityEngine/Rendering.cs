// Stand-in for the engine (Unity): renderers, meshes, materials, textures, lights and cameras (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View }
    public enum SkinQuality { }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum RenderMode { ScreenSpaceOverlay }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        private Material[] m_materials = new Material[0];
        private Material m_instance;                         // the copy made by `material`
        private MaterialPropertyBlock m_block;

        // A copy of the list, as the engine hands out.
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                Material[] list = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                list[0] = value;
                m_materials = list;
            }
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null)
                {
                    return null;
                }
                if (!ReferenceEquals(shared, m_instance))
                {
                    m_instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = m_instance;
                }
                return m_instance;
            }
            set
            {
                m_instance = value;
                sharedMaterial = value;
            }
        }

        // The world box around what it shows.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool HasPropertyBlock()
        {
            return m_block != null && !m_block.isEmpty;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null)
            {
                properties.CopyFrom(m_block);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_block = null;
                return;
            }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    return base.bounds;
                }
                Bounds local = filter.sharedMesh.bounds;
                return Collider.WorldBox(transform, local.center, local.size);
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_mesh;
        private List<float> m_blendShapeWeights = new List<float>();
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;                           // in the root bone's space
        public SkinQuality quality;
        public bool updateWhenOffscreen;

        // Setting a mesh takes its bounds as the local bounds.
        public Mesh sharedMesh
        {
            get => m_mesh;
            set
            {
                m_mesh = value;
                if (value != null)
                {
                    localBounds = value.bounds;
                }
            }
        }

        public override Bounds bounds
        {
            get
            {
                Transform t = rootBone != null ? rootBone : transform;
                return Collider.WorldBox(t, localBounds.center, localBounds.size);
            }
        }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < m_blendShapeWeights.Count ? m_blendShapeWeights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0)
            {
                return;
            }
            while (m_blendShapeWeights.Count <= index)
            {
                m_blendShapeWeights.Add(0f);
            }
            m_blendShapeWeights[index] = value;
        }

        // Copies the shared mesh as it is: nothing is skinned here, so the pose is the bind pose.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (mesh == null)
            {
                return;
            }
            if (m_mesh == null)
            {
                mesh.Clear();
                return;
            }
            // In this stub useScale and the blend shape weights are ignored; Unity's BakeMesh
            // applies the set blend shape weights to the baked vertices.
            mesh.CopyShapeFrom(m_mesh);
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        public Vector2 textureScale = Vector2.one;
        public float widthMultiplier = 1f;
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment = LineAlignment.View;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set
            {
                Vector3[] list = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(m_positions, list, Mathf.Min(list.Length, m_positions.Length));
                m_positions = list;
            }
        }

        // Takes as many points as the line has.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null)
            {
                return;
            }
            System.Array.Copy(positions, m_positions, Mathf.Min(positions.Length, m_positions.Length));
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }

        public override Bounds bounds
        {
            get
            {
                if (m_positions.Length == 0)
                {
                    return base.bounds;
                }
                // In this stub the box covers only the points, with no allowance for the line's
                // width; the engine's bounds enclose the drawn line, width included.
                Vector3 min = Point(0), max = min;
                for (int i = 1; i < m_positions.Length; i++)
                {
                    Vector3 p = Point(i);
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        private Vector3 Point(int i)
        {
            return useWorldSpace ? m_positions[i] : transform.TransformPoint(m_positions[i]);
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // Raised before a camera draws; nothing draws here, so only whoever drives frames raises it.
        public static CameraCallback onPreCull;
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public float scaleFactor = 1f;

        // The outermost canvas above this one (itself when there is none).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }
    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        public LOD[] lods = new LOD[0];

        public LOD[] GetLODs()
        {
            return lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
