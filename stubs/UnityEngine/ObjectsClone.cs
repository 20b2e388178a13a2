// Stand-in for the engine (Unity): Object.Instantiate, the deep copy of a game object tree with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        /// <summary>
        /// Instantiate hands the original to Cloner.Copy. Cloner.Copy gathers the source object's
        /// tree with GameObject.Collect, builds a new GameObject for each object and a memberwise
        /// copy of each of its components, and records every old-to-new pair in a map keyed by
        /// reference identity. Only after all copies exist does it walk the copied components'
        /// fields through Remap, so a reference to any object of the source tree lands on its copy
        /// wherever it was met. The copied root is detached, given the "(Clone)" suffix and added
        /// to EngineLoop.Objects, and Instantiate then places it and calls GameObject.Settle. An
        /// original that is neither a game object nor a component gets only a memberwise copy with
        /// the suffix.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Object clone = Cloner.Copy(original, out GameObject root);
            if (root != null)
            {
                Transform from = original is GameObject g ? g.transformRef : ((Component)(Object)original).transform;
                Transform t = root.transformRef;
                if (worldPositionStays)
                {
                    t.localRotation = from.rotation;
                    t.localScale = from.lossyScale;
                    t.localPosition = from.position;
                }
                t.SetParent(parent, worldPositionStays);
                GameObject.Settle(root);
            }
            return (T)clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            Object clone = Cloner.Copy(original, out GameObject root);
            if (root != null)
            {
                root.transformRef.localRotation = rotation;
                root.transformRef.localPosition = position;
                GameObject.Settle(root);
            }
            return (T)clone;
        }

        // Memberwise copy under a fresh instance id, not yet destroyed.
        internal Object CopyShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewInstanceId();
            copy.destroyed = false;
            copy.dying = false;
            return copy;
        }
    }

    // Copies a game object tree: every object and component copied field by field, then every reference into the
    // source tree (also inside arrays, lists, [Serializable] data objects, structs and delegate targets) pointed at
    // its copy. Arrays and lists are always copied, [Serializable] data objects too; dictionaries and sets start empty;
    // anything else is shared.
    internal static class Cloner
    {
        private sealed class SameObject : IEqualityComparer<object>
        {
            public static readonly SameObject Instance = new SameObject();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_structNeedsWork = new Dictionary<Type, bool>();
        private static readonly MethodInfo s_memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // The copy of original; root is the copied tree's top game object (null when original is no game object or component).
        public static Object Copy(Object original, out GameObject root)
        {
            root = null;
            if (original == null) throw new ArgumentException("The object to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObjectRef;
            if (source == null)
            {
                Object plain = original.CopyShallow();
                plain.name = original.name + "(Clone)";
                return plain;
            }

            var map = new Dictionary<object, object>(SameObject.Instance);
            var all = new List<GameObject>();
            GameObject.Collect(source, all);
            var copies = new List<GameObject>();
            foreach (GameObject g in all)
            {
                var c = new GameObject(true) { name = g.name, layer = g.layer };
                c.activeSelfFlag = g.activeSelfFlag;
                c.wasActive = false;
                map[g] = c;
                copies.Add(c);
                foreach (Component part in g.components)
                {
                    // Every field is carried over here, private and [NonSerialized] ones included,
                    // whereas the engine copies only serialized fields into the clone and leaves
                    // the others as a newly made component has them.
                    var pc = (Component)part.CopyShallow();
                    pc.awoken = false;
                    if (pc is MonoBehaviour mb) mb.started = false;
                    map[part] = pc;
                    c.components.Add(pc);
                    if (part == g.transformRef) c.transformRef = (Transform)pc;
                }
            }
            foreach (GameObject c in copies)
                foreach (Component pc in c.components) RemapFields(pc, map);

            root = (GameObject)map[source];
            root.transformRef.parentRef = null;
            root.name = source.name + "(Clone)";
            EngineLoop.Objects.AddRange(copies);
            return (Object)map[original];
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            found = list.ToArray();
            s_fields[type] = found;
            return found;
        }

        private static void RemapFields(object target, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(target.GetType()))
            {
                Type ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsPointer) continue;
                if (ft.IsValueType && !StructNeedsWork(ft)) continue;
                object value = f.GetValue(target);
                object now = Remap(value, map);
                if (!ReferenceEquals(now, value) || ft.IsValueType) f.SetValue(target, now);
            }
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            if (type.IsValueType)
            {
                if (!StructNeedsWork(type)) return value;
                object boxed = s_memberwiseClone.Invoke(value, null);
                RemapFields(boxed, map);
                return boxed;
            }
            if (value is Delegate d) return Rebind(d, map);
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (array.Rank == 1)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, list.Count);
                map[value] = copy;
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Dictionaries and sets aren't kept by the engine's copy: the copy starts with empty ones of its own.
            if (value is IDictionary || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(type);
            if (type.IsDefined(typeof(SerializableAttribute), false) && !IsSystemType(type))
            {
                object copy = s_memberwiseClone.Invoke(value, null);
                map[value] = copy;
                RemapFields(copy, map);
                return copy;
            }
            return value;
        }

        // A delegate whose target is in the source tree is bound to the target's copy.
        private static Delegate Rebind(Delegate d, Dictionary<object, object> map)
        {
            Delegate result = null;
            bool changed = false;
            foreach (Delegate one in d.GetInvocationList())
            {
                Delegate now = one;
                if (one.Target != null && map.TryGetValue(one.Target, out object target))
                {
                    now = Delegate.CreateDelegate(one.GetType(), target, one.Method);
                    changed = true;
                }
                result = Delegate.Combine(result, now);
            }
            return changed ? result : d;
        }

        private static bool IsSystemType(Type type)
        {
            string ns = type.Namespace ?? "";
            return ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft.") || type.Assembly == typeof(object).Assembly;
        }

        // A struct is worth walking when it holds references somewhere (directly or in nested structs).
        private static bool StructNeedsWork(Type type)
        {
            if (s_structNeedsWork.TryGetValue(type, out bool needs)) return needs;
            s_structNeedsWork[type] = false;
            needs = false;
            if (!type.IsPrimitive && !type.IsEnum)
            {
                foreach (FieldInfo f in FieldsOf(type))
                {
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft.IsPointer) continue;
                    if (!ft.IsValueType || StructNeedsWork(ft))
                    {
                        needs = true;
                        break;
                    }
                }
            }
            s_structNeedsWork[type] = needs;
            return needs;
        }
    }
}
