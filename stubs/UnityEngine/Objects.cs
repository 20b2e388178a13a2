// Stand-in for the engine (Unity): objects, game objects, components, transforms and the frame loop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The base of everything the engine owns. A destroyed object compares equal to null and is false.
    public partial class Object
    {
        private static int s_nextId;
        private int instanceId;
        internal bool destroyed;
        internal bool dying;

        public Object()
        {
            instanceId = ++s_nextId;
        }

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        internal void NewInstanceId() => instanceId = ++s_nextId;

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Takes effect at once: OnDisable and OnDestroy run, then the object counts as null.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.dying) return;
            if (obj is GameObject go) GameObject.DestroyTree(go);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed; destroy the game object instead (" + obj.name + ")");
            else if (obj is Component c) c.gameObject?.DestroyComponent(c);
            else obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // There is only one scene, never unloaded, so nothing needs keeping.
        public static void DontDestroyOnLoad(Object target) { }

        // The live objects of the type on active game objects, in creation order.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.Objects.ToArray())
            {
                if (IsNull(go) || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public enum FindObjectsSortMode { None }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal bool activeSelfFlag = true;
        // The activity last handed to the components (Awake/OnEnable or OnDisable given for it).
        internal bool wasActive;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            EngineLoop.Objects.Add(this);
            wasActive = true;
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        // A bare object for Instantiate, filled in and registered by the clone code.
        internal GameObject(bool bare) { }

        public Transform transform => transformRef;

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (GameObject g = this; g != null; g = g.transformRef?.parentRef?.gameObjectRef)
                    if (!g.activeSelfFlag) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            Settle(this);
        }

        private void Attach(Component c)
        {
            c.gameObjectRef = this;
            components.Add(c);
            if (c is Transform t) transformRef = t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type that can be added");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformRef)) return transformRef;
                return ReplaceTransform(componentType);
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (wasActive) Wake(c);
            return c;
        }

        // A RectTransform (or other transform kind) takes the place of the plain one, keeping its place in the tree.
        private Transform ReplaceTransform(Type kind)
        {
            Transform old = transformRef;
            var t = (Transform)Activator.CreateInstance(kind, true);
            t.gameObjectRef = this;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.parentRef = old.parentRef;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = t;
            foreach (Transform child in old.children)
            {
                child.parentRef = t;
                t.children.Add(child);
            }
            t.localPosition = old.localPosition;
            old.children.Clear();
            old.destroyed = true;
            components[components.IndexOf(old)] = t;
            transformRef = t;
            return t;
        }

        // Awake once (the first time the object is active), then OnEnable for an enabled behaviour.
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                EngineLoop.Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabledFlag && !c.destroyed && c.gameObjectRef.wasActive) EngineLoop.Send(c, "OnEnable");
        }

        // Hands the components of a subtree the change in activity (after SetActive or a new parent).
        internal static void Settle(GameObject go)
        {
            if (go == null || go.destroyed) return;
            bool now = go.activeInHierarchy;
            if (now != go.wasActive)
            {
                go.wasActive = now;
                foreach (Component c in go.components.ToArray())
                {
                    if (c.destroyed || go.wasActive != now) continue;
                    if (now) Wake(c);
                    else if (c is Behaviour b && b.enabledFlag && c.awoken) EngineLoop.Send(c, "OnDisable");
                }
            }
            Transform t = go.transformRef;
            if (t == null) return;
            foreach (Transform child in t.children.ToArray()) Settle(child.gameObjectRef);
        }

        internal void DestroyComponent(Component c)
        {
            if (c.dying || c.destroyed) return;
            c.dying = true;
            if (c is Behaviour b && b.enabledFlag && c.awoken && wasActive) EngineLoop.Send(c, "OnDisable");
            if (c.awoken) EngineLoop.Send(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal static void DestroyTree(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (GameObject g in all) g.dying = true;
            foreach (GameObject g in all)
            {
                if (!g.wasActive) continue;
                foreach (Component c in g.components.ToArray())
                    if (c is Behaviour b && b.enabledFlag && c.awoken && !c.destroyed) EngineLoop.Send(c, "OnDisable");
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    c.dying = true;
                    if (c.awoken) EngineLoop.Send(c, "OnDestroy");
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components) c.destroyed = true;
                g.destroyed = true;
                g.wasActive = false;
                EngineLoop.Objects.Remove(g);
            }
            // The transform already counts as destroyed here, so it is tested as a plain reference.
            Transform t = root.transformRef;
            if ((object)t != null && (object)t.parentRef != null)
            {
                t.parentRef.children.Remove(t);
                t.parentRef = null;
            }
        }

        internal static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            if (go.transformRef == null) return;
            foreach (Transform child in go.transformRef.children) Collect(child.gameObjectRef, into);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject g in Tree(includeInactive))
            {
                T t = g.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (GameObject g in Tree(includeInactive))
            {
                Component c = g.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (GameObject g in Tree(includeInactive)) found.AddRange(g.GetComponents<T>());
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (GameObject g = this; g != null; g = g.transformRef?.parentRef?.gameObjectRef)
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                T t = g.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        // This object and everything under it, depth first; inactive ones (and what is under them) left out unless asked for.
        private List<GameObject> Tree(bool includeInactive)
        {
            var all = new List<GameObject>();
            if (!includeInactive && !activeInHierarchy) return all;
            Walk(this, includeInactive, all);
            return all;
        }

        private static void Walk(GameObject go, bool includeInactive, List<GameObject> into)
        {
            if (go.destroyed || (!includeInactive && !go.activeSelfFlag)) return;
            into.Add(go);
            foreach (Transform child in go.transformRef.children) Walk(child.gameObjectRef, includeInactive, into);
        }
    }

    public partial class Component : Object
    {
        internal GameObject gameObjectRef;
        internal bool awoken;

        public GameObject gameObject => gameObjectRef;

        public Transform transform => gameObjectRef?.transformRef;

        public override string name
        {
            get => gameObjectRef != null ? gameObjectRef.name : base.name;
            set
            {
                if (gameObjectRef != null) gameObjectRef.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() => gameObjectRef != null ? gameObjectRef.GetComponent<T>() : default;

        public Component GetComponent(Type type) => gameObjectRef?.GetComponent(type);

        public T[] GetComponents<T>() => gameObjectRef != null ? gameObjectRef.GetComponents<T>() : new T[0];

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            gameObjectRef != null ? gameObjectRef.GetComponentInChildren<T>(includeInactive) : default;

        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            gameObjectRef?.GetComponentInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObjectRef != null ? gameObjectRef.GetComponentsInChildren<T>(includeInactive) : new T[0];

        public T GetComponentInParent<T>(bool includeInactive = false) =>
            gameObjectRef != null ? gameObjectRef.GetComponentInParent<T>(includeInactive) : default;
    }

    public partial class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (awoken && !destroyed && gameObjectRef != null && gameObjectRef.wasActive)
                    EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObjectRef != null && gameObjectRef.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;

        // Runs the named method (found as the engine finds messages) after time seconds, then every repeatRate seconds.
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            EngineLoop.Invokes.Add(new EngineLoop.PendingInvoke { Target = this, Method = methodName, Due = Time.time + time, Rate = repeatRate });
        }
    }

    public partial class ScriptableObject : Object {}

    public enum KeyCode
    {
        None,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    // Layer numbers by name, from a fixed table of the layers the code names.
    public struct LayerMask
    {
        private static readonly string[] s_names = MakeNames();

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        private static string[] MakeNames()
        {
            var names = new string[32];
            names[0] = "Default";
            string[] game =
            {
                "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle", "item", "effect", "pathblocker"
            };
            for (int i = 0; i < game.Length; i++) names[9 + i] = game[i];
            return names;
        }

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
