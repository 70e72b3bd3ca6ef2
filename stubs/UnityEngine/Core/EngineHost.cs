// Stand-in for the Unity engine's player loop: the host API that runs frames, loads scenes and resets the world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        internal static event Action Resetting, InputUpdate, PhysicsStep;
        internal static readonly string[] LayerNames = new string[32];
        internal static readonly List<GameObject> objects = new List<GameObject>();     // creation order
        internal static readonly List<Component> components = new List<Component>();   // creation order, no Transforms
        static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        static readonly List<(Object obj, double at)> doomed = new List<(Object, double)>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> methods = new Dictionary<(Type, string, Type), MethodInfo>();
        internal static int sceneIndex = -1;
        static int pendingScene = -1;
        static bool building, inFrame, inEndOfFrame;

        public static bool QuitRequested { get; set; }

        // Exceptions thrown by game scripts: logged, collected here, and the frame goes on (as in the engine).
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        static EngineHost() => DefaultLayers();

        static void DefaultLayers()
        {
            Array.Clear(LayerNames);
            LayerNames[0] = "Default";
            LayerNames[1] = "TransparentFX";
            LayerNames[2] = "Ignore Raycast";
            LayerNames[4] = "Water";
            LayerNames[5] = "UI";
        }

        public static void Reset()
        {
            foreach (GameObject g in objects)
            {
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
            }
            objects.Clear();
            components.Clear();
            routines.Clear();
            doomed.Clear();
            scenes.Clear();
            Exceptions.Clear();
            sceneIndex = pendingScene = -1;
            building = inFrame = inEndOfFrame = false;
            QuitRequested = false;
            DefaultLayers();
            Time.Reset();
            Resetting?.Invoke();
        }

        public static void RegisterScene(string name, Action build) => scenes.Add((name, build));
        public static void SetLayer(int index, string name) => LayerNames[index] = name;

        // Loads a registered scene at once (the host's start).
        public static void LoadScene(string name)
        {
            int index = SceneIndex(name);
            if (index < 0) throw new ArgumentException($"Scene '{name}' is not registered");
            LoadSceneNow(index);
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        public static void RunSeconds(float seconds) => RunFrames((int)Math.Ceiling(seconds * 60f - 1e-4));

        public static void Frame()
        {
            inFrame = true;
            Time.frames++;
            // Every frame advances unscaled time by exactly 1/60 s and scaled time by
            // timeScale/60. In Unity, deltaTime comes from measured frame time.
            Time.frameDelta = Time.timeScale / 60f;
            Time.now += Time.frameDelta;
            Time.unscaledNow += 1.0 / 60.0;
            InputUpdate?.Invoke();
            RunStarts();
            for (int steps = 0; Time.fixedDeltaTime > 0 && Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6; steps++)
            {
                // Fixed steps are capped at ten per frame, after which the fixed clock jumps to
                // the frame time; Unity limits catch-up through Time.maximumDeltaTime instead.
                if (steps == 10) { Time.fixedNow = Time.now; break; }
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                CallAll("FixedUpdate");
                PhysicsStep?.Invoke();
                Time.inFixedStep = false;
            }
            RunStarts();
            CallAll("Update");
            RunRoutines(false);
            CallAll("LateUpdate");
            inEndOfFrame = true;
            RunRoutines(true);
            inEndOfFrame = false;
            DestroyDue();
            inFrame = false;
            if (pendingScene >= 0) LoadSceneNow(pendingScene);
        }

        // ---- scenes ----
        internal static int SceneIndex(string name) => scenes.FindIndex(s => s.name == name);
        internal static string SceneName(int index) => index >= 0 && index < scenes.Count ? scenes[index].name : "";

        internal static void RequestScene(int index, string what)
        {
            if (index < 0 || index >= scenes.Count) Console.WriteLine($"Error: Scene '{what}' couldn't be loaded because it is not registered");
            else pendingScene = index;
        }

        static void LoadSceneNow(int index)
        {
            pendingScene = -1;
            foreach (GameObject g in objects.ToArray())
                if (!g.destroyed && g.transform.parent == null && !g.persistent) DestroyNow(g);
            sceneIndex = index;
            int first = components.Count;
            building = true;
            try { scenes[index].build(); }
            finally { building = false; }
            for (int i = first; i < components.Count; i++) Cloner.FillStrings(components[i]);
            foreach (Component c in components.ToArray()) Activate(c);
        }

        // ---- lifecycle ----
        static bool IsEnabled(Component c) => c is not Behaviour b || b.behaviourEnabled;

        internal static void Added(Component c) => Activate(c);

        // Awake on first activation, then OnEnable if enabled (deferred while a scene builds).
        internal static void Activate(Component c)
        {
            if (building || c.destroyed || !c.go.activeInHierarchy) return;
            if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
            if (!c.enableCalled && !c.destroyed && IsEnabled(c) && c.go.activeInHierarchy) { c.enableCalled = true; Call(c, "OnEnable"); }
        }

        static void Deactivate(Component c)
        {
            if (c is MonoBehaviour m) StopRoutines(m);
            if (c.enableCalled) { c.enableCalled = false; Call(c, "OnDisable"); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.behaviourEnabled) Activate(b);
            else if (b.enableCalled) { b.enableCalled = false; Call(b, "OnDisable"); }
        }

        // After activeSelf or the parent changed: OnEnable/OnDisable down the part of the tree that changed.
        internal static void ActiveChanged(GameObject go, bool before)
        {
            if (before != go.activeInHierarchy) Visit(go, before);
        }

        static void Visit(GameObject go, bool wasActive)
        {
            foreach (Component c in go.components.ToArray())
                if (wasActive) Deactivate(c); else Activate(c);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Visit(child.gameObject, wasActive);
        }

        internal static void ActivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) Activate(c);
            foreach (Transform child in go.transform.children.ToArray()) ActivateTree(child.gameObject);
        }

        static void RunStarts()
        {
            foreach (Component c in components.ToArray())
                if (!c.started && c.awoken && !c.destroyed && IsEnabled(c) && c.go.activeInHierarchy)
                {
                    c.started = true;
                    Call(c, "Start");
                }
        }

        static void CallAll(string method)
        {
            // Components run in creation order. [DefaultExecutionOrder] and the project's script
            // execution order, which Unity follows, are not consulted.
            foreach (Component c in components.ToArray())
                if (c.started && !c.destroyed && IsEnabled(c) && c.go.activeInHierarchy) Call(c, method);
        }

        // Finds the method by name from the most derived type upward (private ok); a returned IEnumerator runs as a coroutine.
        internal static void Call(Component c, string name, object arg = null, bool withArg = false)
        {
            Type argType = withArg ? arg?.GetType() ?? typeof(object) : null;
            if (!methods.TryGetValue((c.GetType(), name, argType), out MethodInfo m))
                methods[(c.GetType(), name, argType)] = m = FindMethod(c.GetType(), name, argType);
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Any message returning an IEnumerator is started as a coroutine here, including
                // Update, LateUpdate and FixedUpdate, which Unity refuses to run as coroutines.
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Report(e.InnerException, c); }
        }

        static MethodInfo FindMethod(Type type, string name, Type argType)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != name) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 0) return m;
                    if (p.Length == 1 && argType != null && (argType == typeof(object) ? !p[0].ParameterType.IsValueType : p[0].ParameterType.IsAssignableFrom(argType))) return m;
                }
            return null;
        }

        internal static void Report(Exception e, Object context)
        {
            Console.WriteLine($"Exception in {context}: {e}");
            Exceptions.Add(e);
        }

        // ---- destruction ----
        internal static void DestroyLater(Object obj, float t)
        {
            if (obj) doomed.Add((obj, Time.now + t));
        }

        static void DestroyDue()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var due = doomed.FindAll(d => Time.now >= d.at - 1e-6);
                if (due.Count == 0) return;
                doomed.RemoveAll(d => Time.now >= d.at - 1e-6);
                foreach (var d in due) DestroyNow(d.obj);
            }
        }

        // OnDisable then OnDestroy (for components that were awake), children included; then the objects compare equal to null.
        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is Component c)
            {
                if (c is Transform) return;
                Deactivate(c);
                if (c.awoken) Call(c, "OnDestroy");
                c.destroyed = true;
                c.go.components.Remove(c);
                components.Remove(c);
                return;
            }
            if (obj is not GameObject go) { obj.destroyed = true; return; }
            var tree = new List<GameObject>();
            Collect(go, tree);
            foreach (GameObject g in tree)
                foreach (Component x in g.components) Deactivate(x);
            foreach (GameObject g in tree)
                foreach (Component x in g.components.ToArray())
                    if (x.awoken) Call(x, "OnDestroy");
            go.transform.parentT?.children.Remove(go.transform);
            foreach (GameObject g in tree)
            {
                g.destroyed = true;
                foreach (Component x in g.components) { x.destroyed = true; components.Remove(x); }
                objects.Remove(g);
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, into);
        }
    }
}
