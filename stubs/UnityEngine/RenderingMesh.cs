// Stand-in for the engine (Unity): meshes, which just hold their data.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Dictionary<int, Vector2[]> m_uvs = new Dictionary<int, Vector2[]>();
        private List<int[]> m_subMeshes = new List<int[]>();
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public bool isReadable = true;
        public int blendShapeCount;

        // The arrays are handed out and taken in as copies, as the engine does.
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => m_uvs.TryGetValue(0, out Vector2[] list) ? (Vector2[])list.Clone() : new Vector2[0];
            set => m_uvs[0] = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        // All sub-meshes' triangles, one after another.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] part in m_subMeshes)
                {
                    all.AddRange(part);
                }
                return all.ToArray();
            }
            set
            {
                // Bounds stay as they were here; Unity recalculates them when triangles are
                // assigned.
                m_subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
            }
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_boneWeights.Clone();
            set => m_boneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0];
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_bindposes.Clone();
            set => m_bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        public int vertexCount => m_vertices.Length;

        public void SetVertices(List<Vector3> inVertices)
        {
            m_vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            m_normals = inNormals != null ? inNormals.ToArray() : new Vector3[0];
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            m_uvs[channel] = uvs != null ? uvs.ToArray() : new Vector2[0];
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            // A sub-mesh index past the end grows the list here, with empty sub-meshes between;
            // Unity reports it as out of bounds and sets nothing. Bounds are not recomputed
            // either, unlike Unity's default for SetTriangles.
            while (m_subMeshes.Count <= submesh)
            {
                m_subMeshes.Add(new int[0]);
            }
            m_subMeshes[submesh] = triangles != null ? triangles.ToArray() : new int[0];
        }

        // The box around the vertices.
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uvs = new Dictionary<int, Vector2[]>();
            m_subMeshes = new List<int[]>();
            m_boneWeights = new BoneWeight[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        // Takes another mesh's vertices, normals, uvs and triangles (what a bake gives).
        internal void CopyShapeFrom(Mesh source)
        {
            m_vertices = (Vector3[])source.m_vertices.Clone();
            m_normals = (Vector3[])source.m_normals.Clone();
            m_uvs = new Dictionary<int, Vector2[]>();
            foreach (KeyValuePair<int, Vector2[]> pair in source.m_uvs)
            {
                m_uvs[pair.Key] = (Vector2[])pair.Value.Clone();
            }
            m_subMeshes = new List<int[]>();
            foreach (int[] part in source.m_subMeshes)
            {
                m_subMeshes.Add((int[])part.Clone());
            }
            RecalculateBounds();
        }
    }
}
