// Stand-in for the Unity engine's Time: fixed 1/60 s frames scaled by timeScale, 0.02 s fixed steps.
namespace UnityEngine
{
    public static class Time
    {
        internal static double now, fixedNow, unscaledNow;
        internal static float frameDelta = 1f / 60f;
        internal static int frames;
        internal static bool inFixedStep;

        public static float time => (float)(inFixedStep ? fixedNow : now);
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)fixedNow;
        /// <summary>
        /// This is a fixed 1/60 here, whereas Unity measures the real time the frame took.
        /// </summary>
        public static float unscaledDeltaTime => 1f / 60f;
        public static float unscaledTime => (float)unscaledNow;
        public static float realtimeSinceStartup => (float)unscaledNow;
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            now = fixedNow = unscaledNow = 0;
            frames = 0;
            frameDelta = 1f / 60f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }
    }
}
