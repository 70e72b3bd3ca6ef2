/*
 * Sets up the engine host and then drives it with text commands. Setup resets the host and
 * registers layers, a seed, a preferences file, screen modes, blank art, silent audio clips and
 * the scene builders, then loads the main menu. Run splits a line into words and sends it to
 * input, UI, reflection, scene, version-server or peer actions, returning any text to print. Find,
 * Comp, Get, Set and Convert reach objects, components and members by name through reflection, so
 * commands and scene builders can address private serialised fields. Setup clears the shared named
 * map, peer runner and served version, so it must run before any command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The engine's part: setup (layers, seed, preferences, screen, art and audio), the scenes
    /// (Scenes.cs) and the typed commands. Tests call Setup() and Run(...) as the program does.
    /// </summary>
    public static partial class Game
    {
        /// <summary>
        /// Resource path of the stamp texture that Setup registers; the scenes hand this same
        /// string to explosions and level managers so they name that texture.
        /// </summary>
        public const string StampPath = "Stamps/Circle";
        public static Sprite BlankSprite;
        public static Texture2D BlankTexture;
        /// <summary>
        /// Filled by Setup with silent clips keyed by sound name; the audio manager's sound and
        /// music lists are built from these keys.
        /// </summary>
        public static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        // The VersionChecker of the MainMenu scene reads http://127.0.0.1:VersionPort/version.txt.
        public static readonly int VersionPort = FreePort();
        /// <summary>
        /// The text the version server answers with; null makes it answer 404. Setup resets it but
        /// the listener keeps running, so after a new Setup requests get 404 until the next serve.
        /// </summary>
        public static string ServedVersion;
        /// <summary>
        /// Created on the first Serve and kept across Setups; later Serve calls only change
        /// ServedVersion.
        /// </summary>
        private static TcpListener versionServer;
        /// <summary>
        /// First object the scene builders made under each name; Find falls back to it for objects
        /// its active search can't reach. Cleared on every Setup so names from an earlier run don't
        /// resolve.
        /// </summary>
        private static readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
        /// <summary>
        /// The second player's runner made by the peer command; null until peer host or join, and
        /// null again after peer leave.
        /// </summary>
        private static NetworkRunner peer;

        public static void Setup(string prefsFile = "prefs.json")
        {
            // Clears state from any earlier run first so tests can call Setup repeatedly: the
            // host, the named map, the peer and its ship, and the served version.
            EngineHost.Reset();
            named.Clear();
            peer = null;
            ServedVersion = null;
            peerShip = null;
            string[] layers = { "Destructible", "Indestructible", "ShipLayer", "PilotLayer", "Player1UI", "Player2UI", "Player3UI", "Player4UI" };
            // Layers fill slots 6 to 13 in this order, e.g. Destructible at 6 and Player4UI at 13;
            // the scenes look them up by name, so the names matter here, not the slot numbers.
            for (int i = 0; i < layers.Length; i++) EngineHost.SetLayer(6 + i, layers[i]);
            // Seeded with the same value on every Setup.
            EngineHost.Seed(1);
            // Resolved to an absolute path now, so a relative name like the default prefs.json
            // keeps pointing at the same file if the working directory changes later.
            EngineHost.SetPrefsFile(Path.GetFullPath(prefsFile));
            EngineHost.SetResolutions(Res(1280, 720, 60), Res(1920, 1080, 60), Res(1920, 1080, 144), Res(2560, 1440, 60), Res(1920, 1080, 60));
            BlankTexture = new Texture2D(16, 16);
            BlankSprite = Sprite.Create(BlankTexture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            // Registers a 64 by 64 texture under StampPath, so anything asking the host for that
            // path gets one.
            EngineHost.AddResource(StampPath, new Texture2D(64, 64));
            Clips.Clear();
            // Each clip is silent and mono at 44100 samples per second, as long as listed: Crash
            // at 0.5 seconds is 22050 samples. Nebula, Drift and Overdrive are the music tracks
            // the audio manager keeps apart from the effects.
            foreach (var (name, seconds) in new[] { ("Crash", 0.5f), ("GotHit", 0.3f), ("Explosion", 1f), ("SmallExplosion", 0.4f), ("ShotAmmo", 0.2f),
                ("Missile", 0.5f), ("Mine", 0.3f), ("Cannon", 0.6f), ("ArcShield", 0.4f), ("ArcShieldLoop", 1f), ("PowerDown", 0.4f), ("Boost", 0.3f),
                ("BallShield", 0.4f), ("BallShieldLoop", 1f), ("Nebula", 30f), ("Drift", 20f), ("Overdrive", 25f) })
                Clips[name] = AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
            // Scenes are built by these callbacks when loaded; TestEnvironment reuses the
            // local-play builder with its test flag set.
            EngineHost.RegisterScene("MainMenu", BuildMainMenu);
            EngineHost.RegisterScene("LocalPlay", () => BuildLocalPlay(false));
            EngineHost.RegisterScene("NetworkPlay", BuildNetworkPlay);
            EngineHost.RegisterScene("TestEnvironment", () => BuildLocalPlay(true));
            // Loaded only after all four scenes are registered, so every run starts at the main
            // menu.
            EngineHost.LoadScene("MainMenu");
        }

        /// <summary>
        /// The refresh rate is a whole number of hertz over 1, e.g. 144 becomes 144/1.
        /// </summary>
        private static Resolution Res(int w, int h, uint hz) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = hz, denominator = 1 } };

        /// <summary>Runs one command line and returns what it prints.</summary>
        public static string Run(string line)
        {
            // Runs of spaces collapse into single separators; a missing argument throws an index
            // error, which the caller reports.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # print nothing.
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            // Rejoins the words from index i with single spaces, so typed text loses any doubled
            // spaces.
            string rest(int i) => string.Join(" ", a.Skip(i));
            // Checked before every command, so the peer's ship appears as soon as this program's
            // runner has joined the peer's session, whatever command comes next.
            SpawnPeerShip();
            switch (a[0])
            {
                case "wait": Wait(F(a[1])); return "";
                case "key":
                    var key = Enum.Parse<Key>(a[1], true);
                    // Any word other than down releases the key.
                    if (a[2] == "down") EngineHost.PressKey(key); else EngineHost.ReleaseKey(key);
                    return "";
                case "pad": EngineHost.SetGamepadControl(int.Parse(a[1]), a[2], F(a[3])); return "";
                case "click": Find(a[1]).GetComponent<Button>().onClick.Invoke(); return "";
                // call OBJECT TYPE METHOD ARGS; each argument is converted to the matching
                // parameter's type.
                case "call": return Call(Find(a[1]), a[2], a[3], a.Skip(4).ToArray());
                case "type": Find(a[1]).GetComponent<TMP_InputField>().text = rest(2); return "";
                case "select": EventSystem.current.SetSelectedGameObject(Find(a[1])); return "";
                case "show": return Show(a[1], a.Length > 2 ? a[2] : null);
                case "scene": EngineHost.LoadScene(a[1]); return "";
                // serve with no words starts the server answering 404; serve WORDS answers with
                // the words rejoined.
                case "serve": Serve(a.Length > 1 ? rest(1) : null); return "";
                case "peer": return Peer(a[1], a.Skip(2).ToArray());
                case "quit": EngineHost.QuitRequested = true; return "";
                default: throw new ArgumentException("unknown command: " + a[0]);
            }
        }

        /// <summary>
        /// Runs frames for that long; while the menu's version check is in the scene they run in
        /// real time, so its web request can answer in the frames it waits.
        /// </summary>
        public static void Wait(float seconds)
        {
            var clock = Stopwatch.StartNew();
            // Frames at 60 per second, rounded up. The small subtraction keeps float error from
            // adding a frame: 0.1f times 60 can land just above 6, which would otherwise round up
            // to 7.
            int frames = (int)Math.Ceiling(seconds * 60 - 1e-4);
            for (int i = 1; i <= frames; i++)
            {
                EngineHost.Frame();
                // 1000 / 60 is integer division, 16 ms; ahead is what is left of that budget after
                // the frame.
                int ahead = (int)(1000 / 60 - clock.ElapsedMilliseconds);
                // Sleeps only while a VersionChecker exists, so every other wait runs as fast as
                // frames compute.
                if (ahead > 0 && Object.FindFirstObjectByType<OverThrust.Global.VersionChecker>() != null) Thread.Sleep(ahead);
                // Restarted after the sleep, so each frame's budget is measured on its own.
                clock.Restart();
            }
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// An object by name: an active one first, then one under an active object or built by the
        /// scenes (inactive too), then a button whose label reads so (the virtual keyboard's keys).
        /// A path goes on through children by name or index: ShipButtons2/1.
        /// </summary>
        public static GameObject Find(string name)
        {
            // Only a slash after the first character counts as a path separator.
            int cut = name.LastIndexOf('/');
            if (cut > 0)
            {
                Transform parent = Find(name[..cut]).transform;
                string child = name[(cut + 1)..];
                // A numeric last part is always read as a child index, so a child whose name is
                // digits can be reached only by position.
                return (int.TryParse(child, out int i) ? parent.GetChild(i) : parent.Cast<Transform>().FirstOrDefault(c => c.name == child))?.gameObject
                    ?? throw new ArgumentException("no object named " + name);
            }
            // This search returns active objects only; the next line walks all their descendants,
            // which also reaches inactive children.
            var all = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            GameObject go = all.FirstOrDefault(g => g.name == name)
                ?? all.SelectMany(g => Tree(g.transform)).FirstOrDefault(g => g.name == name);
            // The builders' first object of this name, used only if it still exists; this covers
            // inactive roots such as the Prefabs holders.
            if (go == null && named.TryGetValue(name, out var n) && n != null) go = n;
            // Last, a button whose first text in its children equals the name, such as a virtual
            // keyboard key.
            go ??= Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text == name)?.gameObject;
            return go ?? throw new ArgumentException("no object named " + name);
        }

        /// <summary>
        /// Depth first, each object before its children.
        /// </summary>
        private static IEnumerable<GameObject> Tree(Transform t)
        {
            yield return t.gameObject;
            foreach (Transform c in t)
                foreach (var g in Tree(c)) yield return g;
        }

        /// <summary>
        /// Takes the first component whose type or any base type has this short name, so asking for
        /// MonoBehaviour returns whichever MonoBehaviour comes first.
        /// </summary>
        private static Component Comp(GameObject go, string type) =>
            go.GetComponents<Component>().FirstOrDefault(c => Types(c.GetType()).Any(t => t.Name == type))
            ?? throw new ArgumentException($"{go.name} has no {type}");

        private static IEnumerable<Type> Types(Type t)
        {
            for (; t != null; t = t.BaseType) yield return t;
        }

        private static string Call(GameObject go, string type, string method, string[] args)
        {
            Component c = Comp(go, type);
            // Among overloads with the same parameter count, the first one listed wins; no match
            // throws from First.
            MethodInfo m = c.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            object[] values = m.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
            object r = m.Invoke(c, values);
            // An IEnumerator result is started as a coroutine on the component itself, which must
            // then be a MonoBehaviour.
            if (r is IEnumerator routine) ((MonoBehaviour)c).StartCoroutine(routine);
            // Prints nothing for void, coroutine or Task results; a returned Task is not awaited.
            return m.ReturnType == typeof(void) || r is IEnumerator || r is Task ? "" : Text(r);
        }

        // Vectors and rotations (euler degrees) are typed x,y,z; objects and components by the object's name.
        private static object Convert(string s, Type t) =>
            t.IsEnum ? Enum.Parse(t, s, true) : t == typeof(string) ? s : t == typeof(Vector3) ? Vec(s) : t == typeof(Quaternion) ? Quaternion.Euler(Vec(s))
            : t == typeof(GameObject) ? Find(s) : typeof(Component).IsAssignableFrom(t) ? Comp(Find(s), t.Name)
            : System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);

        private static Vector3 Vec(string s)
        {
            // Exactly three comma-separated floats in invariant culture, as in 1.5,0,-2; fewer
            // than three throws.
            float[] v = s.Split(',').Select(F).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>The object's position and active state, and a member path's value if given.</summary>
        public static string Show(string name, string path = null)
        {
            GameObject go = Find(name);
            // activeInHierarchy is also false when any parent is inactive.
            string s = $"{go.name} at {go.transform.position} active {go.activeInHierarchy}";
            if (path == null) return s;
            // The first part names a component type, and each later part is a field or property
            // read from the previous value, as in GameController.cameras.
            string[] p = path.Split('.');
            object v = Comp(go, p[0]);
            foreach (string member in p.Skip(1)) v = Get(v, member);
            return s + $" {path} = {Text(v)}";
        }

        /// <summary>
        /// Reaches private and static members as well as public instance ones.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object Get(object o, string member)
        {
            // Walks from the object's own type up through its bases; DeclaredOnly makes each level
            // report only its own members, so a private field declared on a base type is found at
            // that base's level.
            foreach (Type t in Types(o.GetType()))
            {
                FieldInfo f = t.GetField(member, All | BindingFlags.DeclaredOnly);
                // At each level, a field wins over a property of the same name.
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(member, All | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(o);
            }
            throw new ArgumentException($"{o.GetType().Name} has no {member}");
        }

        /// <summary>
        /// Destroyed engine objects compare equal to null and print null. A string is matched
        /// before IEnumerable so it isn't printed as characters. Floats round to three places:
        /// 1.23456 prints as 1.235 and 2.0 as 2.
        /// </summary>
        private static string Text(object v) => v switch
        {
            null => "null",
            Object u when u == null => "null",
            GameObject g => g.name,
            Component c => c.gameObject.name,
            Object u => u.name,
            float f => f.ToString("0.###", CultureInfo.InvariantCulture),
            double d => d.ToString("0.###", CultureInfo.InvariantCulture),
            string str => str,
            IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Text)) + "]",
            _ => System.Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Sets serialised fields (private included) by name: Set(component, "name", value, ...).
        /// A string given for an enum field is parsed; a float[] for a struct field is its ctor args.
        /// </summary>
        public static T Set<T>(T o, params object[] kv)
        {
            // kv alternates member name and value; an odd count throws at kv[i + 1].
            for (int i = 0; i < kv.Length; i += 2)
            {
                string member = (string)kv[i];
                object v = kv[i + 1];
                // Fields are searched across the whole type chain before any property is tried.
                FieldInfo f = Types(o.GetType()).Select(t => t.GetField(member, All | BindingFlags.DeclaredOnly)).FirstOrDefault(x => x != null);
                PropertyInfo p = f == null ? Types(o.GetType()).Select(t => t.GetProperty(member, All | BindingFlags.DeclaredOnly)).FirstOrDefault(x => x != null) : null;
                Type type = f?.FieldType ?? p?.PropertyType ?? throw new ArgumentException($"{o.GetType().Name} has no {member}");
                // Enum values may be given by their exact name, as spawnPointType Front.
                if (v is string s && type.IsEnum) v = Enum.Parse(type, s);
                else if (v is float[] args && !type.IsArray) v = Activator.CreateInstance(type, args.Cast<object>().ToArray());
                else if (v is Array arr && type.IsArray && v.GetType() != type)
                {
                    // An array of a different runtime type is copied element by element into a new
                    // array of the member's element type.
                    var typed = Array.CreateInstance(type.GetElementType(), arr.Length);
                    for (int j = 0; j < arr.Length; j++) typed.SetValue(arr.GetValue(j), j);
                    v = typed;
                }
                if (f != null) f.SetValue(o, v); else p.SetValue(o, v);
            }
            // Returning the object lets a builder create, set and pass it on in one expression.
            return o;
        }

        // ---- the version file server (serve VERSION); unserved, the check fails quietly ----

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; it is read, the listener is
            // released, and VersionPort keeps that number for the whole run.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Serve(string version)
        {
            ServedVersion = version;
            // Only the first call starts a listener; later calls just change the answer.
            if (versionServer != null) return;
            // A plain TCP listener: HttpListener.Start throws when a connection is already waiting
            // as it starts listening (a request left over from an earlier main menu).
            versionServer = new TcpListener(IPAddress.Loopback, VersionPort);
            versionServer.Start();
            // The accept loop runs for the rest of the process on a pool thread and handles one
            // connection at a time.
            Task.Run(async () =>
            {
                while (true)
                {
                    using TcpClient connection = await versionServer.AcceptTcpClientAsync();
                    try
                    {
                        NetworkStream stream = connection.GetStream();
                        var reader = new StreamReader(stream);
                        // Reads the request up to the blank line that ends its headers, or to end
                        // of stream; the requested path is not checked.
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        // Read once per request, so a later serve changes the next answer.
                        string v = ServedVersion;
                        // Content-Length counts the UTF-8 bytes of the body, so a version with
                        // non-ASCII characters is sized correctly.
                        byte[] body = System.Text.Encoding.UTF8.GetBytes(v ?? "");
                        stream.Write(System.Text.Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 {(v == null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        stream.Write(body, 0, body.Length);
                    }
                    catch (IOException) { }
                }
            });
            // A first request warms the HTTP stack up, so the game's own check answers quickly.
            using var client = new System.Net.Http.HttpClient();
            // Blocks until this first request is answered.
            client.GetAsync($"http://127.0.0.1:{VersionPort}/version.txt").Wait();
        }
    }
}
