// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener): nothing is heard; a
// source counts as playing from Play until its clip's length of unscaled time has passed (or Stop).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        [SerializeField] private bool looping;
        [NonSerialized] private bool playing;
        [NonSerialized] private float startTime;

        public bool loop
        {
            get => looping;
            set
            {
                // A loop turned off finishes the pass it is in.
                if (looping && !value && playing && clip != null && clip.length > 0)
                    startTime = Time.unscaledTime - (Time.unscaledTime - startTime) % clip.length;
                looping = value;
            }
        }

        public bool isPlaying => playing && clip != null && (looping || Time.unscaledTime - startTime < clip.length);

        public void Play()
        {
            playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop() => playing = false;
    }

    public class AudioListener : Behaviour
    {
    }
}
