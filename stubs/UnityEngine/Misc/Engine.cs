// Stand-in for the Unity engine's small services: LayerMask, Debug, inspector attributes, Application,
// Screen, QualitySettings, Resources and Random seeding, plus their host calls and reset.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct LayerMask
    {
        private int mask;

        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };

        // Index of the named layer, or -1 when no layer has that name.
        public static int NameToLayer(string name) => name == null ? -1 : Array.IndexOf(EngineHost.LayerNames, name);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? EngineHost.LayerNames[layer] ?? "" : "";

        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Console.WriteLine("[Error] " + (message?.ToString() ?? "Null"));

        // Drawing gizmos has no console counterpart.
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TextAreaAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public static class Application
    {
        // The folder the program runs from.
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static void Quit() => EngineHost.Quit();

        /// <summary>
        /// The URL is only printed to the console here, whereas Unity hands it to the system to
        /// open.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("Open URL: " + url);
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;

        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        // The display's modes, set by the host.
        public static Resolution[] resolutions { get; internal set; } = new Resolution[0];

        // The last mode the host gave or SetResolution chose.
        public static Resolution currentResolution { get; internal set; }

        public static bool fullScreen { get; set; }

        // A zero rate keeps the current one.
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            RefreshRate rate = preferredRefreshRate.value == 0 ? currentResolution.refreshRateRatio : preferredRefreshRate;
            currentResolution = new Resolution { width = width, height = height, refreshRateRatio = rate };
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The asset the host registered under this path, else null.
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    public static partial class EngineHost
    {
        public static void Seed(int seed) => Random.rng = new System.Random(seed);

        // The display's modes; the last one becomes the current resolution.
        public static void SetResolutions(params Resolution[] modes)
        {
            Screen.resolutions = (Resolution[])modes.Clone();
            Screen.currentResolution = modes.Length > 0 ? modes[modes.Length - 1] : default;
        }

        public static void AddResource(string path, Object asset) => Resources.assets[path] = asset;

        public static void SetPrefsFile(string path) => PlayerPrefs.SetFile(path);

        // The program ends: as the engine does at quit, the preferences are written to disk.
        public static void Quit()
        {
            QuitRequested = true;
            PlayerPrefs.Save();
        }

        [ModuleInitializer]
        internal static void MiscInit() => Resetting += MiscReset;

        private static void MiscReset()
        {
            Random.rng = new System.Random();
            PlayerPrefs.SetFile(null);
            Screen.resolutions = new Resolution[0];
            Screen.currentResolution = default;
            Screen.fullScreen = false;
            QualitySettings.vSyncCount = 0;
            Resources.assets.Clear();
        }
    }
}
