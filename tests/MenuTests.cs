/*
 * Exercises the main menu, audio manager, graphics settings, version check, on-screen keyboard,
 * pause menu and test scene by driving the running game through GameTest helpers. Run sends text
 * commands such as click, select and scene; Find looks objects up by name; Wait, Press, Down and
 * Up advance time and input; Member reads private fields. Each test then asserts on scene objects,
 * PlayerPrefs, Screen, Time and QualitySettings. Game.Setup(PrefsFile) starts the game again from
 * the saved preferences file, so several tests call it to check that a choice was persisted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using OverThrust.Global;
using OverThrust.Local.Managers;
using OverThrust.Local.Player;
using OverThrust.Local.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Main menu, audio, graphics settings, version check, virtual keyboard and input field cancel, pause menu, test environment scene, and the ChangeSong and graphics-index rules.</summary>
    public class MenuTests : GameTest
    {
        /// <summary>
        /// The object holding UI focus in the current EventSystem; tests compare it with
        /// Assert.Same to check which control a panel focuses when it opens.
        /// </summary>
        private static GameObject Selected => EventSystem.current.currentSelectedGameObject;

        [Fact]
        public void MainMenuOpensAudioDeletesPreferencesAndStartsLocal()
        {
            Wait(0.1f);
            Run("click AudioSettings");
            Assert.True(Find("AudioPanel").activeSelf);
            Assert.Same(Find("AudioBack"), Selected);

            Assert.True(PlayerPrefs.HasKey("MusicVolume"));
            // MusicVolume is asserted present first, so Delete on the audio panel is seen removing
            // both volume keys rather than finding them already absent.
            Press(Key.Delete);
            Assert.False(PlayerPrefs.HasKey("MusicVolume"));
            Assert.False(PlayerPrefs.HasKey("EffectsVolume"));

            Run("click StartLocal");
            Wait(0.1f);
            Assert.Equal("LocalPlay", SceneManager.GetActiveScene().name);
            Assert.NotNull(Object.FindFirstObjectByType<LocalGameMaster>());

            // MainMenu loads whole each time: the kept managers destroy their copies and work on.
            var am = AudioManager.instance;
            Run("click LobbyMainMenu");
            Wait(0.1f);
            Run("scene MainMenu");
            Wait(0.1f);
            // Assert.Single returns the only AudioManager left, so Assert.Same proves the survivor
            // is the instance captured before MainMenu was loaded again.
            Assert.Same(am, Assert.Single(Object.FindObjectsByType<AudioManager>(FindObjectsSortMode.None)));
            Assert.Single(Object.FindObjectsByType<InputTracker>(FindObjectsSortMode.None));
            Assert.Single(Object.FindObjectsByType<VirtualKeyboard>(FindObjectsSortMode.None));
            Run("click AudioSettings");
            Assert.True(Find("AudioPanel").activeSelf);
            // One frame with the south button down lets InputTracker record the gamepad as the
            // last used device.
            EngineHost.SetGamepadControl(0, "buttonSouth", 1);
            EngineHost.Frame();
            Assert.IsAssignableFrom<Gamepad>(InputTracker.instance.GetLastUsedDevice());

            // A device with no keyboard runs the menu without errors.
            EngineHost.RemoveKeyboard();
            // The wait gives the menu frames to run with only the gamepad attached.
            Wait(0.1f);
        }

        [Fact]
        public void AudioPlaylistCrossfadesAdvancesAndSavesVolumes()
        {
            var am = Find<AudioManager>("AudioManager");
            // At 0.6 s the first track is still crossfading: currentAudioSource is the outgoing
            // side and nextAudioSource the incoming one, so the incoming volume must already be
            // the larger.
            Wait(0.6f);
            int i = Member<int>(am, "currentIndex");
            Assert.Equal(am.musics[i].name, Text("MusicText"));
            var fadingOut = Member<AudioSource>(am, "currentAudioSource");
            var fadingIn = Member<AudioSource>(am, "nextAudioSource");
            Assert.Same(am.musics[i].clip, fadingIn.clip);
            Assert.True(fadingIn.isPlaying && fadingOut.volume < fadingIn.volume);

            // At 1.6 s the crossfade has ended and the sources have swapped: the former incoming
            // source is current at the track's own volume (to three decimals), and the next source
            // is silent.
            Wait(1f);
            var current = Member<AudioSource>(am, "currentAudioSource");
            Assert.Same(fadingIn, current);
            Assert.Equal(am.musics[i].volume, current.volume, 3);
            Assert.Equal(0f, Member<AudioSource>(am, "nextAudioSource").volume);

            // Moving a slider writes PlayerPrefs and sets the volume on every sound or music
            // entry, including the source already playing.
            Find<Slider>("EffectsVolume").value = 0.3f;
            Find<Slider>("MusicVolume").value = 0.8f;
            Assert.Equal(0.3f, PlayerPrefs.GetFloat("EffectsVolume"));
            Assert.All(am.sounds, s => Assert.Equal(0.3f, s.volume));
            Assert.All(am.musics, m => Assert.Equal(0.8f, m.volume));
            Assert.Equal(0.8f, current.volume);

            // The track ends (0.55 s before this wait does): the playlist crossfades to the next one.
            Wait(am.musics[i].clip.length - 1f);
            // The playlist advances with a modulo, so with three tracks and i = 2 the next index
            // is 0.
            int next = (i + 1) % am.musics.Length;
            Assert.Equal(next, Member<int>(am, "currentIndex"));
            Assert.Equal(am.musics[next].name, Text("MusicText"));
            Assert.Same(am.musics[next].clip, Member<AudioSource>(am, "nextAudioSource").clip);
            // Next during that crossfade replaces it: the chosen song plays on.
            Run("click NextSong");
            Wait(1.5f);
            // The click moves one past the track that was fading in, for example from 0 to 1.
            int chosen = (next + 1) % am.musics.Length;
            Assert.Equal(chosen, Member<int>(am, "currentIndex"));
            current = Member<AudioSource>(am, "currentAudioSource");
            Assert.Same(am.musics[chosen].clip, current.clip);
            Assert.True(current.isPlaying);

            // After starting again from the same PrefsFile the sliders show 0.8 and 0.3, which
            // proves the slider changes were saved.
            Game.Setup(PrefsFile);
            Wait(0.1f);
            Assert.Equal(0.8f, Find<Slider>("MusicVolume").value);
            Assert.Equal(0.3f, Find<Slider>("EffectsVolume").value);

            // Saved volumes equal to the sliders' starting value take effect too.
            Find<Slider>("EffectsVolume").value = 0f;
            Find<Slider>("MusicVolume").value = 0f;
            Game.Setup(PrefsFile);
            // The 1.5 s wait lets the startup crossfade finish, so currentAudioSource is the track
            // that keeps playing.
            Wait(1.5f);
            // The manager is looked up again after Game.Setup rather than reusing the earlier
            // reference.
            am = Find<AudioManager>("AudioManager");
            Assert.All(am.sounds, s => Assert.Equal(0f, s.volume));
            Assert.All(am.musics, m => Assert.Equal(0f, m.volume));
            Assert.Equal(0f, Member<AudioSource>(am, "currentAudioSource").volume);

            // Exit Game writes the preferences.
            Find<Slider>("EffectsVolume").value = 0.6f;
            Run("click ExitGame");
            Game.Setup(PrefsFile);
            Wait(0.1f);
            Assert.Equal(0.6f, Find<Slider>("EffectsVolume").value);
        }

        [Fact]
        public void EffectsOnAnObjectLeaveNoSourcesBehind()
        {
            Wait(0.1f);
            var am = AudioManager.instance;
            var target = new GameObject("Target");
            // One ShotAmmo and two ArcShieldLoop plays on the same target must leave exactly one
            // AudioSource on it after 0.5 s.
            am.PlayEffect("ShotAmmo", target);
            am.PlayEffect("ArcShieldLoop", target);
            am.PlayEffect("ArcShieldLoop", target);
            Wait(0.5f);
            Assert.Single(target.GetComponents<AudioSource>());
            // StopEffect takes only the effect name; 0.3 s later no source is left on the target.
            am.StopEffect("ArcShieldLoop");
            Wait(0.3f);
            Assert.Empty(target.GetComponents<AudioSource>());
        }

        [Fact]
        public void ChangeSongWrapsToTheOppositeEnd()
        {
            var am = Find<AudioManager>("AudioManager");
            Wait(2f);
            // The local function rereads the private index on each call, so it reflects every
            // click.
            int Index() => Member<int>(am, "currentIndex");
            // At most three clicks reach index 2 from any starting track; the wrap from 2 to 0
            // below implies three tracks.
            for (int n = 0; n < 3 && Index() != 2; n++) Run("click NextSong");
            Assert.Equal(2, Index());
            Run("click NextSong");
            Assert.Equal(0, Index());
            Assert.Equal("Nebula", Text("MusicText"));
            Run("click PreviousSong");
            Assert.Equal(2, Index());
            Assert.Equal("Overdrive", Text("MusicText"));
            // A step of 0 keeps the index and loads the current clip into nextAudioSource again.
            am.ChangeSong(0);
            Assert.Equal(2, Index());
            Assert.Same(am.musics[2].clip, Member<AudioSource>(am, "nextAudioSource").clip);
            // A step past either end resets to the other end, not a modulo.
            am.ChangeSong(2);
            Assert.Equal(0, Index());
            am.ChangeSong(-2);
            Assert.Equal(2, Index());
        }

        [Fact]
        public void GraphicsCyclesAppliesAndRestores()
        {
            Wait(0.1f);
            // The panel starts on the screen's own 1920 x 1080 at 60Hz.
            Assert.Equal("1920 x 1080", Text("ResolutionText"));
            Assert.Equal("60Hz", Text("RefreshRateText"));
            // At 1920 x 1080 the rate list holds 60Hz and 144Hz, and both Next and Previous wrap
            // around it.
            Run("click NextRefreshRate");
            Assert.Equal("144Hz", Text("RefreshRateText"));
            Run("click NextRefreshRate");
            Assert.Equal("60Hz", Text("RefreshRateText"));
            Run("click PreviousRefreshRate");
            Assert.Equal("144Hz", Text("RefreshRateText"));
            // Changing resolution resets the shown rate to 60Hz; Next from 2560 x 1440 wrapping to
            // 1280 x 720 gives the list order 1280 x 720, 1920 x 1080, 2560 x 1440.
            Run("click NextResolution");
            Assert.Equal("2560 x 1440", Text("ResolutionText"));
            Assert.Equal("60Hz", Text("RefreshRateText"));
            Run("click NextResolution");
            Assert.Equal("1280 x 720", Text("ResolutionText"));
            Run("click PreviousResolution");
            Assert.Equal("2560 x 1440", Text("ResolutionText"));
            Run("click NextMode");
            Assert.Equal("FullScreenWindow", Text("ModeText"));
            Run("click PreviousMode");
            Run("click PreviousMode");
            Assert.Equal("Windowed", Text("ModeText"));

            Find<Toggle>("FullScreenToggle").isOn = false;
            Find<Toggle>("VSyncToggle").isOn = true;
            // Cycling only changes the shown text; Apply pushes resolution, full screen and VSync
            // to the screen.
            Run("click ApplyGraphics");
            Assert.Equal((2560, 1440), (Screen.currentResolution.width, Screen.currentResolution.height));
            Assert.False(Screen.fullScreen);
            Assert.Equal(1, QualitySettings.vSyncCount);

            // After a restart from the prefs file, the saved resolution and toggles are shown and
            // the resolution is applied again.
            Game.Setup(PrefsFile);
            Wait(0.1f);
            Assert.Equal("2560 x 1440", Text("ResolutionText"));
            Assert.Equal(2560, Screen.currentResolution.width);
            Assert.False(Find<Toggle>("FullScreenToggle").isOn);
            Assert.True(Find<Toggle>("VSyncToggle").isOn);

            // A chosen refresh rate is applied, saved and applied again at the next start.
            Run("click PreviousResolution");
            Run("click NextRefreshRate");
            Run("click ApplyGraphics");
            Assert.Equal(144, Screen.currentResolution.refreshRateRatio.value);
            Game.Setup(PrefsFile);
            Wait(0.1f);
            Assert.Equal("144Hz", Text("RefreshRateText"));
            Assert.Equal(144, Screen.currentResolution.refreshRateRatio.value);
        }

        [Fact]
        public void GraphicsIndexFallsBackToTheScreensResolutionWhenOutOfRange()
        {
            // Each pair is a saved index and the resolution expected on screen: 3 is past the
            // three-entry list and −1 is below it, so both fall back to the screen's 1920 x 1080,
            // while 0 selects and applies 1280 x 720.
            foreach (var (saved, shown) in new[] { (3, "1920 x 1080"), (-1, "1920 x 1080"), (0, "1280 x 720") })
            {
                Game.Setup(PrefsFile);
                // The index is written after Game.Setup and before Wait lets the menu run.
                PlayerPrefs.SetInt("ResolutionIndex", saved);
                Wait(0.1f);
                Assert.Equal(shown, Text("ResolutionText"));
                Assert.Equal(shown, $"{Screen.currentResolution.width} x {Screen.currentResolution.height}");
            }
        }

        [Fact]
        public void VersionCheckOpensThePanelOnlyForAnotherVersion()
        {
            // The local version is the trimmed content of version.txt in the data folder.
            string local = File.ReadAllText(Path.Combine(Application.dataPath, "version.txt")).Trim();
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // The console is redirected so the up-to-date log line can be polled; finally restores
            // the original writer even when an assertion throws.
            Console.SetOut(log);
            try
            {
                // The served text has surrounding whitespace, so it must count as equal to the
                // local version and leave the panel shut.
                Game.Serve(" " + local + "\n");
                Assert.True(Until(() => log.ToString().Contains("up-to-date")));
                Assert.Equal("Version: " + local, Text("VersionText"));
                Assert.False(Find("VersionPanel").activeSelf);

                // A different version string opens the panel once MainMenu loads again, with focus
                // on the download button.
                Game.Serve(local + ".1");
                Run("scene MainMenu");
                Assert.True(Until(() => Find("VersionPanel").activeSelf));
                Assert.Same(Find("DownloadButton"), Selected);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Pumps frames with a 2 ms sleep until the condition holds or 10 s pass, then returns one
        /// last check, so a condition met at the deadline still passes.
        /// </summary>
        private static bool Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 10000)
            {
                EngineHost.Frame();
                Thread.Sleep(2);
            }
            return done();
        }

        [Fact]
        public void VirtualKeyboardOpensForGamepadTypesAndCancelClosesField()
        {
            Run("click StartLocal");
            Wait(0.1f);
            var field = Find<TMP_InputField>("PlayerName1");
            var board = Find("KeyboardPanel");
            var start = Find<Button>("StartGame");

            // Selecting focuses the field and Escape drops the focus.
            Run("select PlayerName1");
            Assert.True(field.isFocused);
            Press(Key.Escape);
            Assert.False(field.isFocused);
            Wait(0.1f);

            // Keyboard last used: selecting the field leaves the on-screen keyboard shut.
            Run("select StartGame");
            Run("select PlayerName1");
            Assert.False(board.activeSelf);

            // The south button is pressed and released so the gamepad becomes the last used device
            // before the field is selected again.
            EngineHost.SetGamepadControl(0, "buttonSouth", 1);
            EngineHost.Frame();
            EngineHost.SetGamepadControl(0, "buttonSouth", 0);
            EngineHost.Frame();
            Run("select StartGame");
            Run("select PlayerName1");
            Assert.True(board.activeSelf);
            // While the on-screen keyboard is open, the Start button is not interactable and the
            // panel names the field being edited.
            Assert.False(start.interactable);
            Assert.Equal("PlayerName1", Text("KeyboardFieldName"));

            string before = field.text;
            // Key buttons are named by their characters and type exactly that case; BackSpace
            // removes the last character from both the field and the keyboard's echo text.
            Run("click Q");
            Run("click w");
            Assert.Equal(before + "Qw", field.text);
            Assert.NotNull(Find("e"));
            Run("click BackSpace");
            Assert.Equal(before + "Q", field.text);
            Assert.Equal(before + "Q", Text("KeyboardFieldText"));

            // Enter closes the board within four frames, makes Start interactable again, unfocuses
            // the field and re-arms allowPopUp.
            Run("click Enter");
            EngineHost.RunFrames(4);
            Assert.False(board.activeSelf);
            Assert.True(start.interactable);
            Assert.False(field.isFocused);
            Assert.True(Member<bool>(VirtualKeyboard.instance, "allowPopUp"));

            // Once closed, Back (the east button) leaves the selection alone.
            Run("select StartGame");
            EngineHost.SetGamepadControl(0, "buttonEast", 1);
            EngineHost.Frame();
            EngineHost.SetGamepadControl(0, "buttonEast", 0);
            EngineHost.RunFrames(4);
            Assert.Same(start.gameObject, Selected);
        }

        [Fact]
        public void PauseMenuStopsTimeAndControlsAndResetReloads()
        {
            Run("click StartLocal");
            Wait(0.1f);
            Run("click StartGame");
            // After 7 s the pause menu reports that pausing is allowed.
            Wait(7f);
            var pause = Find<PauseMenu>("PauseMenu");
            Assert.True(pause.canPause);
            var ship = Object.FindFirstObjectByType<PlayerLogic>();
            var maps = ship.GetComponent<PlayerInput>().actions.actionMaps;

            // W held when the game pauses and released during the pause leaves no thrust after Resume.
            Down(Key.W);
            Press(Key.Escape);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Find("PausePanel").activeSelf);
            Assert.Same(Find("Resume"), Selected);
            // The ship's own controls are off too: Space fires nothing, R leaves no pilot.
            Press(Key.Space);
            Press(Key.R);
            // The position is taken after the keys, so an unmoved ship at timeScale 0 shows the
            // held W had no effect.
            Vector3 at = ship.transform.position;
            Wait(0.5f);
            Assert.Equal(at, ship.transform.position);
            Assert.Null(Object.FindFirstObjectByType<Ammunation>());
            Assert.Null(Object.FindFirstObjectByType<PilotControlLogic>());

            // Not while the audio settings are open.
            Run("click PauseAudio");
            // Escape on the audio subpanel leaves time stopped; AudioBack returns to the pause
            // panel first.
            Press(Key.Escape);
            Assert.Equal(0f, Time.timeScale);
            Run("click AudioBack");
            // W is released while paused, so the thrust must read 0 after Resume instead of
            // staying held.
            Up(Key.W);
            Press(Key.Escape);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0f, ship.GetComponent<MovementLogic>().thrust);
            Assert.False(Find("PausePanel").activeSelf);
            // Resume enables every action in every map again, and Space fires at once.
            Assert.All(maps, m => Assert.All(m.actions, a => Assert.True(a.enabled)));
            Press(Key.Space);
            Assert.NotNull(Object.FindFirstObjectByType<Ammunation>());

            // Pausing again turns every map but Menu off.
            Press(Key.Escape);
            Assert.All(maps, m => Assert.All(m.actions, a => Assert.Equal(m.name == "Menu", a.enabled)));
            // ResetGame sets timeScale back to 1 right away, before LocalPlay reloads into its
            // lobby with no ship and pausing disallowed.
            Run("click ResetGame");
            Assert.Equal(1f, Time.timeScale);
            Wait(0.1f);
            Assert.Equal("LocalPlay", SceneManager.GetActiveScene().name);
            Assert.True(Find("Lobby").activeInHierarchy);
            Assert.Null(Object.FindFirstObjectByType<PlayerLogic>());
            Assert.False(Find<PauseMenu>("PauseMenu").canPause);
            // The old ship's controls went with it: its Fire4 key in the new lobby throws nothing.
            Press(Key.R);
            Wait(0.1f);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void TestEnvironmentSpawnsOnePlayerWithoutALobby()
        {
            // Opened on its own, with no audio manager: it still spawns and pauses.
            Object.Destroy(AudioManager.instance.gameObject);
            Wait(0.1f);
            Run("scene TestEnvironment");
            Wait(7f);
            // Exactly one ship spawns, named Tester, flying Scout at player index 0, with one
            // active player counted.
            var ships = Object.FindObjectsByType<PlayerLogic>(FindObjectsSortMode.None);
            var ship = Assert.Single(ships);
            Assert.Equal("Tester", ship.playerNameText.text);
            Assert.Equal("Scout", ship.shipName);
            Assert.Equal(0, ship.playerIndex);
            Assert.Equal(1, Find<GameController>("GameController").activePlayerCount);
            Assert.True(Find<PauseMenu>("PauseMenu").canPause);
            Press(Key.Escape);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Find("PausePanel").activeSelf);
        }
    }
}
