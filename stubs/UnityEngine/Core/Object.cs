// Stand-in for the Unity engine's base object (UnityEngine.Object): identity, destroyed == null, Instantiate, Destroy, Find.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Unity writes the full type name, so engine types show their UnityEngine namespace, while
        /// this stub writes only the short name.
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => id;

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloner.Clone(original, null, true, position, rotation);

        // Happens at the end of the frame in which t seconds (scaled) have passed.
        public static void Destroy(Object obj, float t = 0f) => EngineHost.DestroyLater(obj, t);

        /// <summary>
        /// Unity expects a root object or a component on one and warns otherwise, while this stub
        /// marks the root of the given object's hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = (target as GameObject)?.transform ?? (target as Component)?.transform;
            while (t != null && t.parent != null) t = t.parent;
            if (t != null) t.gameObject.persistent = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        // Active objects only, in creation order.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, so results always come in creation order, whereas Unity sorts
            // by instance ID when asked.
            var found = new List<T>();
            foreach (GameObject go in EngineHost.objects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }
}
