// Stand-in for the Unity engine's rendering types (textures, sprites, renderers, particle systems,
// cameras, 2D lights): they keep what the game sets; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot arguments are ignored here, and only the texture is kept. Unity uses
        /// them to set the sprite's area of the texture and its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public class Renderer : Component
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] positions = new Vector3[2];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class TrailRenderer : Renderer
    {
        public void Clear()
        {
        }
    }

    // Plays in scaled time; a non-looping system is done once its duration has run out.
    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public bool loop
            {
                get => system.looping;
                set => system.SetLoop(value);
            }

            public float duration
            {
                get => system.length;
                set => system.length = value;
            }
        }

        [SerializeField] private bool looping = true;
        [SerializeField] private float length = 5f;
        [NonSerialized] private bool playing;
        [NonSerialized] private float startTime;

        public MainModule main => new MainModule(this);

        public bool isPlaying => playing && (looping || Time.time - startTime < length);

        private void SetLoop(bool value)
        {
            // A loop turned off finishes the cycle it is in.
            if (looping && !value && playing && length > 0)
                startTime = Time.time - (Time.time - startTime) % length;
            looping = value;
        }

        public void Play()
        {
            foreach (var p in GetComponentsInChildren<ParticleSystem>())
            {
                if (p.isPlaying) continue;
                p.playing = true;
                p.startTime = Time.time;
            }
        }

        public void Stop()
        {
            foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.playing = false;
        }

        /// <summary>
        /// No particles are simulated, so this reads only the playing flag and the timer. A stopped
        /// system is therefore dead at once, where Unity keeps it alive until its emitted particles
        /// expire.
        /// </summary>
        public bool IsAlive(bool withChildren)
        {
            if (!withChildren) return isPlaying;
            foreach (var p in GetComponentsInChildren<ParticleSystem>())
                if (p.isPlaying) return true;
            return false;
        }
    }

    public class Camera : Behaviour
    {
        public Rect rect = new Rect(0, 0, 1, 1);

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Light2D : MonoBehaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }
}

namespace Unity.Collections
{
    // The game imports this namespace without using a type from it.
    internal static class NamespaceMarker
    {
    }
}
