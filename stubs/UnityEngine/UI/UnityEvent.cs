// Stand-in for the Unity engine's UnityEvent (UnityEngine.Events): runtime listeners plus persistent
// calls (target object + method name) that are serialised, so a cloned prefab's calls reach the clone.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        public List<PersistentCall> persistentCalls = new List<PersistentCall>();
        [NonSerialized] private List<Delegate> listeners;

        protected List<Delegate> Listeners => listeners ??= new List<Delegate>();

        public void RemoveAllListeners() => Listeners.Clear();

        // Persistent calls run first (as the engine does), then runtime listeners in order added.
        protected void InvokeAll(object[] args, Action<Delegate> runtime)
        {
            foreach (var call in persistentCalls.ToArray())
            {
                if (call.target == null) continue;
                MethodInfo m = FindMethod(call.target.GetType(), call.methodName, args.Length);
                m?.Invoke(call.target, m.GetParameters().Length == 0 ? null : args);
            }
            foreach (var d in Listeners.ToArray()) runtime(d);
        }

        private static MethodInfo FindMethod(Type t, string name, int argCount)
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(F | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= argCount) return m;
            return null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void RemoveListener(UnityAction call) => Listeners.Remove(call);
        public void Invoke() => InvokeAll(Array.Empty<object>(), d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 }, d => ((UnityAction<T0>)d)(arg0));
    }
}

namespace UnityEngine
{
    public static partial class EngineHost
    {
        // Wires a persistent call as the editor would (e.g. a prefab button to a public method of a
        // component in the same prefab): the target is remapped when the hierarchy is cloned.
        public static void AddPersistentListener(Events.UnityEventBase ev, Object target, string methodName)
        {
            ev.persistentCalls.Add(new Events.PersistentCall { target = target, methodName = methodName });
        }
    }
}
