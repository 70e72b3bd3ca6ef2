/*
 * Runs a graphics options menu. Start builds a sorted list of distinct screen sizes, reads the
 * saved size, refresh rate, full screen and vsync choices from PlayerPrefs, shows them and applies
 * them straight away. The public Previous and Next methods, meant for UI buttons, only move
 * indices over these lists and update the labels; ApplyGraphics is what pushes the choices to the
 * screen and saves them. The refresh rate list is rebuilt from the display's modes for each chosen
 * size, so the rate index resets whenever the size changes.
 */
using System.Collections.Generic;
using System.Linq;
using OverThrust.Global;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OverThrust.Global
{
    public class GraphicsManager : MonoBehaviour
    {
        [Header("Graphics options")]
        [SerializeField] private Toggle vsyncToggle;
        [SerializeField] private Toggle fullScreenToggle;
        [SerializeField] private TMP_Text resolutionDisplayText;
        [SerializeField] private TMP_Text modeDisplayText;
        [SerializeField] private TMP_Text refreshRateText;

        /// <summary>
        /// Sizes in width-then-height order with no refresh rate. currentResolutionIndex indexes
        /// this list and is the value saved, so a saved index names a size only for the same list.
        /// </summary>
        private List<Resolution> resolutions;
        private int currentResolutionIndex;
        private List<FullScreenMode> fullscreenModes;
        private int currentModeIndex;
        /// <summary>
        /// Distinct refresh rates in Hz, lowest first, for the size at currentResolutionIndex;
        /// currentRefreshRateIndex indexes this list.
        /// </summary>
        private List<double> availableRefreshRates;
        private int currentRefreshRateIndex;

        private void Start()
        {
            // Each copy keeps only width and height, so a size the display offers at both 60 and
            // 144 Hz becomes two equal entries that Distinct merges into one.
            resolutions = Screen.resolutions.Select(r => new Resolution { width = r.width, height = r.height }).Distinct().ToList();
            // Sorts by width, then by height when widths match: 1920x1080, 1280x1024, 1280x720
            // become 1280x720, 1280x1024, 1920x1080.
            resolutions.Sort((a, b) => a.width == b.width ? a.height.CompareTo(b.height) : a.width.CompareTo(b.width));

            // The display's current size is the default choice when nothing is saved or the saved
            // index is out of range.
            Resolution nativeResolution = new Resolution { width = Screen.currentResolution.width, height = Screen.currentResolution.height };

            int defaultResolutionIndex = resolutions.FindIndex(r => r.width == nativeResolution.width && r.height == nativeResolution.height);
            if (defaultResolutionIndex == -1)
            {
                defaultResolutionIndex = 0; // Default to the first resolution if no match is found
            }

            currentResolutionIndex = PlayerPrefs.GetInt("ResolutionIndex", defaultResolutionIndex);
            // A saved index from a longer list, for example 12 when only 8 sizes exist, falls back
            // to the display's size.
            if (currentResolutionIndex < 0 || currentResolutionIndex >= resolutions.Count)
            {
                currentResolutionIndex = defaultResolutionIndex;
            }

            // Full screen defaults to on (1) and vsync to off (0) when nothing has been saved yet.
            bool savedFullScreen = PlayerPrefs.GetInt("FullScreenPreference", 1) == 1;
            fullScreenToggle.isOn = savedFullScreen;

            bool savedVSync = PlayerPrefs.GetInt("VSyncPreference", 0) == 1;
            vsyncToggle.isOn = savedVSync;
            QualitySettings.vSyncCount = savedVSync ? 1 : 0;

            // Apply the saved settings
            Resolution selectedResolution = resolutions[currentResolutionIndex];
            // This must run before the saved rate index is read, because it rebuilds
            // availableRefreshRates and resets the index to 0, which would overwrite the saved
            // value.
            UpdateRefreshRateOptions(selectedResolution);
            // The saved rate index points into this size's rates, lowest first.
            currentRefreshRateIndex = PlayerPrefs.GetInt("RefreshRateIndex", 0);
            if (currentRefreshRateIndex < 0 || currentRefreshRateIndex >= availableRefreshRates.Count)
            {
                currentRefreshRateIndex = 0;
            }
            UpdateRefreshRateDisplay();
            // Applying here means the saved resolution, refresh rate and full screen choice take
            // effect without pressing apply.
            ApplyResolution(selectedResolution, PlayerPrefs.HasKey("RefreshRateIndex"));
            
            UpdateResolutionDisplay();
            // This list is built last, and the mode stepping methods index it, so they depend on
            // Start having run.
            fullscreenModes = System.Enum.GetValues<FullScreenMode>().ToList();
        }

        /// <summary>
        /// Sets the size, full screen or windowed, and with applyRate the chosen refresh rate (taken
        /// from the display's modes, which carry it as a ratio); a zero rate leaves it to the engine.
        /// </summary>
        private void ApplyResolution(Resolution selectedResolution, bool applyRate)
        {
            // Without applyRate, the default (zero) rate is passed. Otherwise it finds the display
            // mode with this size whose rate value equals the chosen double, which came from these
            // same modes. If no mode matches, FirstOrDefault gives a default entry whose rate is
            // zero.
            RefreshRate refreshRate = !applyRate ? default : Screen.resolutions.FirstOrDefault(r => r.width == selectedResolution.width && r.height == selectedResolution.height
                && r.refreshRateRatio.value == availableRefreshRates[currentRefreshRateIndex]).refreshRateRatio;
            // The toggle picks only between a borderless full screen window and a window.
            Screen.SetResolution(selectedResolution.width, selectedResolution.height,
                fullScreenToggle.isOn ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, refreshRate);
        }

        private void UpdateRefreshRateOptions(Resolution selectedResolution)
        {
            // Example: a 1920x1080 size offered at 144, 60 and 60 Hz gives [60, 144].
            availableRefreshRates = Screen.resolutions
                .Where(r => r.width == selectedResolution.width && r.height == selectedResolution.height)
                .Select(r => r.refreshRateRatio.value).Distinct()
                .OrderBy(r => r)
                .ToList();
            // Each change of size selects the lowest rate.
            currentRefreshRateIndex = 0;
            UpdateRefreshRateDisplay();
        }

        private void UpdateRefreshRateDisplay()
        {
            // An empty list shows N/A instead of indexing into it; a selected rate of 60 shows as
            // "60Hz".
            if (availableRefreshRates.Any())
            {
                refreshRateText.text = availableRefreshRates[currentRefreshRateIndex] + "Hz";
            }
            else
            {
                refreshRateText.text = "N/A";
            }
        }

        private void UpdateResolutionDisplay()
        {
            // This relies on Start and the stepping methods keeping currentResolutionIndex inside
            // the list.
            Resolution res = resolutions[currentResolutionIndex];
            resolutionDisplayText.text = $"{res.width} x {res.height}";
        }

        private void UpdateModeDisplay()
        {
            // Shows the enum member's name, for example FullScreenWindow.
            modeDisplayText.text = fullscreenModes[currentModeIndex].ToString();
        }

        /// <summary>
        /// The four PlayerPrefs keys written here must match the ones read in Start.
        /// </summary>
        public void ApplyGraphics()
        {
            Resolution selectedResolution = resolutions[currentResolutionIndex];
            // Passing true always sends the chosen rate, whereas Start sends it only when a rate
            // index has been saved.
            ApplyResolution(selectedResolution, true);
            // Toggling vsync in the menu has no effect until this line runs.
            QualitySettings.vSyncCount = vsyncToggle.isOn ? 1 : 0;

            //save player prefs
            PlayerPrefs.SetInt("ResolutionIndex", currentResolutionIndex);
            PlayerPrefs.SetInt("RefreshRateIndex", currentRefreshRateIndex);
            PlayerPrefs.SetInt("FullScreenPreference", fullScreenToggle.isOn ? 1 : 0);
            PlayerPrefs.SetInt("VSyncPreference", vsyncToggle.isOn ? 1 : 0);
            // Writes the four values to disk now instead of waiting for the application to quit.
            PlayerPrefs.Save();
            UpdateResolutionDisplay();
        }

        public void PreviousResolution()
        {
            currentResolutionIndex--;
            // Stepping back from the first size wraps to the last.
            if (currentResolutionIndex < 0)
            {
                currentResolutionIndex = resolutions.Count - 1;
            }
            UpdateResolutionDisplay();
            // The new size gets its own rate list, with its lowest rate selected.
            UpdateRefreshRateOptions(resolutions[currentResolutionIndex]);
        }

        public void NextResolution()
        {
            currentResolutionIndex++;
            if (currentResolutionIndex >= resolutions.Count)
            {
                currentResolutionIndex = 0;
            }
            UpdateResolutionDisplay();
            UpdateRefreshRateOptions(resolutions[currentResolutionIndex]);
        }

        public void PreviousRefreshRate()
        {
            if (availableRefreshRates.Any())
            {
                // With 3 rates, stepping back from index 0 wraps to 2.
                currentRefreshRateIndex--;
                if (currentRefreshRateIndex < 0)
                {
                    currentRefreshRateIndex = availableRefreshRates.Count - 1;
                }
                UpdateRefreshRateDisplay();
            }
        }

        public void NextRefreshRate()
        {
            if (availableRefreshRates.Any())
            {
                // With 3 rates, index 2 becomes (2 + 1) % 3 = 0, which wraps to the lowest rate.
                currentRefreshRateIndex = (currentRefreshRateIndex + 1) % availableRefreshRates.Count;
                UpdateRefreshRateDisplay();
            }
        }

        public void PreviousMode()
        {
            // Wraps the same way as the size methods.
            currentModeIndex--;
            if (currentModeIndex < 0)
            {
                currentModeIndex = fullscreenModes.Count - 1;
            }
            UpdateModeDisplay();
        }

        public void NextMode()
        {
            currentModeIndex++;
            if (currentModeIndex >= fullscreenModes.Count)
            {
                currentModeIndex = 0;
            }
            UpdateModeDisplay();
        }
    }
}
