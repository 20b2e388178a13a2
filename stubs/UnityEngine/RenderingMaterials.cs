// Stand-in for the engine (Unity): shaders, materials and property blocks, which hold values by property.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        // The properties this shader declares (none unless someone lists them).
        public HashSet<string> propertyNames = new HashSet<string>();

        // The one shader of that name, made on first asking.
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Any name gets a shader here, made and kept on first use; Unity's Shader.Find gives
            // null for a shader it cannot find.
            if (!s_shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                s_shaders[name] = shader;
            }
            return shader;
        }

        // A number per property name, the same for the whole run.
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
                s_names[id] = name;
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            return s_names.TryGetValue(id, out string name) ? name : null;
        }
    }

    public partial class Material : Object
    {
        public Shader shader;
        public Dictionary<int, Color> colors = new Dictionary<int, Color>();     // by property id
        public Dictionary<int, float> floats = new Dictionary<int, float>();
        public Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public HashSet<string> keywords = new HashSet<string>();
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset = Vector2.zero;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // A copy of another material: its shader, values and keywords.
        public Material(Material source)
        {
            if (source == null)
            {
                return;
            }
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }

        public Color color
        {
            // Always the _Color property here, while Unity uses the shader's main colour property,
            // which a shader can give another name.
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            // Always _MainTex here; Unity uses the shader's main texture property.
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        // Declared by the shader, or given a value on this material.
        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            // A value set on the material counts here too; Unity's HasProperty asks only the
            // material's shader.
            if (colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || textures.ContainsKey(nameID))
            {
                return true;
            }
            string name = Shader.NameOf(nameID);
            return name != null && shader != null && shader.propertyNames.Contains(name);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public partial class MaterialPropertyBlock
    {
        public Dictionary<int, Color> colors = new Dictionary<int, Color>();     // by property id
        public Dictionary<int, float> floats = new Dictionary<int, float>();
        public Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public bool isEmpty => colors.Count == 0 && floats.Count == 0 && textures.Count == 0;

        public void Clear()
        {
            colors.Clear();
            floats.Clear();
            textures.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, Color> p in other.colors)
            {
                colors[p.Key] = p.Value;
            }
            foreach (KeyValuePair<int, float> p in other.floats)
            {
                floats[p.Key] = p.Value;
            }
            foreach (KeyValuePair<int, Texture> p in other.textures)
            {
                textures[p.Key] = p.Value;
            }
        }
    }
}
