// Stand-in for the Unity engine's Instantiate: copies a hierarchy the way the engine serialises it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // A new instance of each component (field initialisers run), then its serialised fields copied: the game's public or
    // [SerializeField] fields of a serialisable type, and every field declared in a stand-in type; never [NonSerialized]
    // or readonly ones. Arrays, lists and [Serializable] classes are copied; references to objects in the copied
    // hierarchy point to the copies; anything else (Objects outside, other classes) is shared.
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> holds = new Dictionary<Type, bool>();
        static readonly Assembly stubs = typeof(Object).Assembly;

        internal static T Clone<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and Components can be copied here, unlike Unity's Instantiate,
            // which also copies other Objects such as ScriptableObjects.
            if (source == null) throw new ArgumentException($"Instantiate of {original.GetType().Name} is not supported by this stand-in.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, map, 0);
            root.name = source.name + "(Clone)";
            Transform rt = root.transform;
            // The position and rotation are set as local values before parenting, so with a parent
            // they end up relative to it. Unity's Instantiate(original, position, rotation,
            // parent) takes them in world space.
            if (place) { rt.localPosition = position; rt.localRotation = rotation; }
            else if (parent == null) { rt.localPosition = source.transform.position; rt.localRotation = source.transform.rotation; }
            if (parent != null) { rt.parentT = parent; parent.children.Add(rt); }
            if (root.activeInHierarchy) EngineHost.ActivateTree(root);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject s, Dictionary<object, object> map)
        {
            var g = new GameObject(s.name, s.transform is RectTransform) { active = s.active, layer = s.layer, tag = s.tag };
            map[s] = g;
            map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition;
            g.transform.localRotation = s.transform.localRotation;
            g.transform.localScale = s.transform.localScale;
            foreach (Component c in s.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).behaviourEnabled = b.behaviourEnabled;
                g.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in s.transform.children)
            {
                Transform t = CopyTree(child.gameObject, map).transform;
                t.parentT = g.transform;
                g.transform.children.Add(t);
            }
            return g;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            // Only strings get a non-null value for the game's unset fields here. Unity's
            // serialiser also gives null arrays, lists and [Serializable] class fields an empty
            // instance.
            foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, depth) ?? Unset(f));
        }

        // The engine's serialiser never leaves a serialised string of the game's null: an unset one reads "".
        static object Unset(FieldInfo f) => f.FieldType == typeof(string) && f.DeclaringType.Assembly != stubs ? "" : null;

        // Scene objects are deserialised too, so their unset strings read "" as well.
        internal static void FillStrings(Component c)
        {
            foreach (FieldInfo f in Fields(c.GetType()))
                if (f.GetValue(c) == null && Unset(f) is string empty) f.SetValue(c, empty);
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (v == null || v is string) return v;
            Type t = v.GetType();
            if (t.IsValueType && !HoldsReferences(t)) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                Array r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (object e in list) r.Add(CopyValue(e, map, depth + 1));
                return r;
            }
            if (!Serialisable(t)) return v;
            object n;
            if (t.IsValueType) n = RuntimeHelpers.GetObjectValue(v);
            else if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null) n = Activator.CreateInstance(t, true);
            else n = RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, n, map, depth + 1);
            return n;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var found = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour)
                 && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(flags))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
                        && (t.Assembly == stubs || (f.IsPublic || HasSerializeField(f)) && Serialisable(f.FieldType)))
                        found.Add(f);
            return fieldCache[type] = found.ToArray();
        }

        // Structs are copied field by field only when they hold references (which may need remapping or copying).
        static bool HoldsReferences(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (holds.TryGetValue(t, out bool h)) return h;
            holds[t] = false;
            foreach (FieldInfo f in Fields(t))
                if (!f.FieldType.IsValueType || HoldsReferences(f.FieldType)) h = true;
            return holds[t] = h;
        }

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (object a in f.GetCustomAttributes(false))
                if (a.GetType().Name == "SerializeField") return true;
            return false;
        }

        static bool Serialisable(Type t)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false)
                && !(t.Namespace ?? "").StartsWith("System");
        }
    }
}
