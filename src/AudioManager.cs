/*
 * Runs one audio object that lasts across scene loads, playing background music and sound effects
 * and keeping both volume levels in PlayerPrefs. Start adds two AudioSources, applies the saved
 * volumes and shows a black screen until the first track is chosen. Music crossfades from one
 * source to the other, and then the two swap roles. A non-looping track that ends is followed by
 * the next one in the list. Effects are found by name, and looping ones are tracked so StopEffect
 * can end them.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// PlayEffect copies volume, loop and spatialBlend into a new AudioSource on each play, so later
/// edits do not reach sounds already playing.
/// </summary>
[Serializable]
public class Sound
{
    public string name;
    public AudioClip clip;
    [Range(0f, 1f)] public float volume;
    [HideInInspector] public AudioSource source;
    public bool loop;
    public float spatialBlend;
}

/// <summary>
/// One playlist entry; volume is the level a crossfade brings this track up to, and MusicVolume
/// overwrites it for every entry.
/// </summary>
[Serializable]
public class Music
{
    public string name;
    public AudioClip clip;
    [Range(0f, 1f)] public float volume;
    public bool loop;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public Sound[] sounds;
    public Music[] musics;
    private Music selectedMusic;

    [SerializeField] private GameObject audioMenu;
    [SerializeField] private TMP_Text musicText;
    [SerializeField] private Slider volumeSlider;
    [SerializeField] private Slider effectsVolumeSlider;

    private int currentIndex = 0;
    /// <summary>
    /// These two swap after each crossfade: current holds the audible track and next is the one
    /// being faded in.
    /// </summary>
    private AudioSource currentAudioSource;
    private AudioSource nextAudioSource;
    private float crossfadeDuration = 1f;
    private Coroutine currentCrossfadeCoroutine;
    [SerializeField] private GameObject blackScreen;

    private Selectable lastSelectedButton;

    private Dictionary<string, AudioSource> activeLoopingEffects = new Dictionary<string, AudioSource>();

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);

            return;
        }
        if (instance != this)
        {         
            Destroy(gameObject);

            return;
        }    
    }

    void Start()
    {
        // Initialize sources
        currentAudioSource = gameObject.AddComponent<AudioSource>();
        nextAudioSource = gameObject.AddComponent<AudioSource>();

        // Setup initial properties
        nextAudioSource.volume = 0f;

        // Initialize volume settings
        if (!PlayerPrefs.HasKey("MusicVolume")) PlayerPrefs.SetFloat("MusicVolume", 0.5f);
        if (!PlayerPrefs.HasKey("EffectsVolume")) PlayerPrefs.SetFloat("EffectsVolume", 0.5f);

        // Load saved volumes
        float savedEffectsVolume = PlayerPrefs.GetFloat("EffectsVolume");
        // Setting the slider values fires their change callbacks only when a value changes, so the
        // volumes are applied here as well.
        effectsVolumeSlider.value = savedEffectsVolume;
        EffectsVolume();

        float savedMusicVolume = PlayerPrefs.GetFloat("MusicVolume");
        volumeSlider.value = savedMusicVolume;
        MusicVolume();

        // Start with loading screen
        StartCoroutine(LoadingScreen());
    }

    /// <summary>
    /// Uses scaled Time.deltaTime, so the fade halts while Time.timeScale is 0; only the alpha
    /// changes, the RGB is kept.
    /// </summary>
    IEnumerator LoadingScreen()
    {
        blackScreen.SetActive(true);
        yield return StartCoroutine(PreLoadMusic());

        Image blackScreenImage = blackScreen.GetComponentInChildren<Image>();
        Color originalColor = blackScreenImage.color;

        float counter = 0;
        while (counter < crossfadeDuration)
        {
            counter += Time.deltaTime;
            float alpha = Mathf.Lerp(1f, 0f, counter / crossfadeDuration);
            blackScreenImage.color = new Color(originalColor.r, originalColor.g, originalColor.b, alpha);
            yield return null;
        }
        blackScreen.SetActive(false);
    }

    /// <summary>
    /// Stepping once through the list brings currentIndex back to 0; with three tracks, for
    /// example, the calls land on 1, 2 and 0. Each call stops the fade before it, so only the last
    /// keeps running. Random.Range with ints excludes the top, so the offset added to 0 becomes the
    /// index directly. The list needs at least one track, since musics[0] is read even when it is
    /// empty.
    /// </summary>
    public IEnumerator PreLoadMusic()
    {
        yield return null;

        // Step through every track once
        foreach (var music in musics)
        {
            ChangeSong(1);
        }

        yield return null;

        // Then move on by a random offset
        int randomOffset = UnityEngine.Random.Range(0, musics.Length);
        ChangeSong(randomOffset);

    }


    /// <summary>
    /// Wrapping snaps to the other end rather than taking a remainder. From index 0, a step of -1
    /// gives the last track; from index 2 of 3, a step of +2 gives 4, which becomes 0. Stopping a
    /// fade midway leaves the volumes it reached, and the next fade starts from there.
    /// </summary>
    public void ChangeSong(int i)
    {
        if (currentCrossfadeCoroutine != null)
        {
            StopCoroutine(currentCrossfadeCoroutine);
        }

        currentIndex += i;
        if (currentIndex < 0)
        {
            currentIndex = musics.Length - 1;
        }
        else if (currentIndex >= musics.Length)
        {
            currentIndex = 0;
        }

        selectedMusic = musics[currentIndex];
        musicText.text = selectedMusic.name;

        currentCrossfadeCoroutine = StartCoroutine(CrossfadeMusic(selectedMusic));
    }

    private IEnumerator CrossfadeMusic(Music newMusic)
    {
        float currentTime = 0f;
        float startVolume = currentAudioSource.volume;

        // Set up new track; it starts silent and fades in
        nextAudioSource.clip = newMusic.clip;
        nextAudioSource.volume = 0f;
        nextAudioSource.Play();

        // Fade
        while (currentTime < crossfadeDuration)
        {
            currentTime += Time.unscaledDeltaTime; // Use Time.unscaledDeltaTime for pause compatibility
            // Mathf.Lerp clamps progress past 1, so on the last frame the volumes land exactly on
            // 0 and on the target.
            float progress = currentTime / crossfadeDuration;

            currentAudioSource.volume = Mathf.Lerp(startVolume, 0, progress);
            // newMusic is the same Music object that MusicVolume edits, so a volume change during
            // the fade moves this target at once.
            nextAudioSource.volume = Mathf.Lerp(0f, newMusic.volume, progress);

            yield return null;
        }

        // Finalize transition
        nextAudioSource.loop = newMusic.loop;
        var tempSource = currentAudioSource;
        currentAudioSource = nextAudioSource;
        nextAudioSource = tempSource;

        nextAudioSource.Stop();
        nextAudioSource.volume = 0;

        // A looping track keeps isPlaying true, so it holds here until ChangeSong stops this
        // coroutine; only a non-looping track that ends moves on to the next one.
        yield return new WaitWhile(() => currentAudioSource.isPlaying);

        currentIndex = (currentIndex + 1) % musics.Length;
        ChangeSong(0);

    }

    /// <summary>
    /// Outside a fade both sources take the new level; the idle one is stopped then, and the next
    /// fade resets it to 0. During a fade only the targets change.
    /// </summary>
    public void MusicVolume()
    {
        float newVolume = volumeSlider.value;
        PlayerPrefs.SetFloat("MusicVolume", newVolume);

        foreach (var music in musics)
        {
            music.volume = newVolume;
        }

        // Update currently playing tracks immediately
        if (!IsCrossfading())
        {
            currentAudioSource.volume = newVolume;
            nextAudioSource.volume = newVolume;
        }

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Sources already playing keep the volume that was copied into them when they started.
    /// </summary>
    public void EffectsVolume()
    {
        float newVolume = effectsVolumeSlider.value;
        PlayerPrefs.SetFloat("EffectsVolume", newVolume);

        foreach (var sound in sounds)
        {
            sound.volume = newVolume;
        }
    }

    /// <summary>
    /// Without isStatic the source goes on targetObject, which must then be given, and moves with
    /// it. With isStatic a new object is placed at position.
    /// </summary>
    public void PlayEffect(string effectName, GameObject targetObject = null, bool isStatic = false, Vector3 position = default)
    {
        Sound s = Array.Find(sounds, sound => sound.name == effectName);
        if (s == null)
        {
            Debug.LogWarning("Sound effect not found: " + effectName);
            return;
        }

        AudioSource source;
        GameObject audioObject;

        if (!isStatic)
        {
            // Attach AudioSource to the target object for dynamic sounds
            source = targetObject.AddComponent<AudioSource>();
            audioObject = targetObject;
        }
        else
        {
            // Create a new GameObject for static sounds
            audioObject = new GameObject("SoundEffect: " + effectName);
            audioObject.transform.position = position;
            source = audioObject.AddComponent<AudioSource>();

            if (targetObject != null)
            {
                // Clearing it sends the cleanup below to the branch that destroys the whole new
                // object.
                targetObject = null; // Ignore targetObject for static sounds
            }
        }

        // Assign AudioSource properties
        source.clip = s.clip;
        source.volume = s.volume;
        source.loop = s.loop;
        source.spatialBlend = s.spatialBlend;

        source.Play();

        // Clean up non-looping sounds
        if (!s.loop && targetObject == null)
        {
            // For example, a 1.5 s clip is removed 1.7 s after it starts.
            Destroy(audioObject, s.clip.length + 0.2f);
        }
        else if (!s.loop)
        {
            // On a caller's object only the source goes, leaving the object in place.
            Destroy(source, s.clip.length + 0.2f);
        }
        else
        {
            // Track looping sounds; one of the same name still playing is stopped first, so none
            // is left that StopEffect cannot reach.
            if (activeLoopingEffects.TryGetValue(effectName, out AudioSource playing) && playing != null)
                StopEffect(effectName);
            activeLoopingEffects[effectName] = source;
        }

    }

    /// <summary>
    /// Returns null when no Sound has this name.
    /// </summary>
    public AudioClip GetClip(string clipName)
    {
        Sound s = Array.Find(sounds, sound => sound.name == clipName);
        return s?.clip;
    }

    public void StopEffect(string effectName)
    {
        // Names that are not being tracked are ignored.
        if (activeLoopingEffects.TryGetValue(effectName, out AudioSource source))
        {
            source.Stop();
            // An effect attached to a caller's object loses only its AudioSource, leaving that
            // object in place; a static effect's own object goes with it.
            if (source.gameObject.name == "SoundEffect: " + effectName)
                Destroy(source.gameObject, 0.2f);
            else
                Destroy(source, 0.2f);
            activeLoopingEffects.Remove(effectName);
        }
    }

    /// <summary>
    /// After a fade the idle source is stopped and set to 0, so this is false between fades.
    /// </summary>
    private bool IsCrossfading()
    {
        return nextAudioSource.isPlaying && nextAudioSource.volume > 0;
    }

    void Update()
    {
        // Selection is recorded only while the audio menu is hidden, so opening the menu keeps the
        // element chosen just before it. A selected object without a Selectable records null, and
        // OpenMenu then does nothing.
        if (!audioMenu.activeSelf)
        {
            if (EventSystem.current.currentSelectedGameObject != null)
            {
                lastSelectedButton = EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>();
            }
        }

    }

    public void OpenMenu()
    {
        if (lastSelectedButton != null)
        {
            EventSystem.current.SetSelectedGameObject(lastSelectedButton.gameObject); 
        }
    }


}
