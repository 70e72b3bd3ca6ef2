/*
 * Handles the main menu buttons: it loads the local or network play scene by name, quits, opens
 * the audio panel held by the scene's AudioManager, and clears saved preferences.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace OverThrust.Global
{
    public class MainMenu : MonoBehaviour
    {
        private AudioManager audioManager;
        private GameObject audioManagerPanel;

        private void Start()
        {
            audioManager = FindFirstObjectByType<AudioManager>();
            // The panel is the first child of the AudioManager's object, so Start needs an
            // AudioManager in the scene.
            audioManagerPanel = audioManager.transform.GetChild(0).gameObject;
        }
        public void Update()
        {
            // The Delete key wipes every saved preference, including the graphics settings.
            // A device with no keyboard (gamepad only, touch) has no Keyboard.current.
            if (Keyboard.current != null && Keyboard.current[Key.Delete].wasPressedThisFrame)
            {
                ClearPlayerPrefs();
            }
        }

        public void ClearPlayerPrefs()
        {
            PlayerPrefs.DeleteAll();
            // Writes the deletion to disk immediately.
            PlayerPrefs.Save();
        }

        public void AudioSettings()
        {
            audioManagerPanel.SetActive(true);
            // The first Button found gets focus, so gamepad and keyboard navigation starts inside
            // the panel.
            var firstButton = audioManagerPanel.GetComponentInChildren<Button>();
            if (firstButton != null)
            {
                EventSystem.current.SetSelectedGameObject(firstButton.gameObject);
            }
        }
        
        public void StartMultiplayer()
        {
            SceneManager.LoadScene("NetworkPlay");
        }

        public void StartLocal()
        {
            SceneManager.LoadScene("LocalPlay");
        }

        public void ExitGame()
        {
            // In the editor this has no effect; it closes only a built player.
            Application.Quit();
        }
    }
}
