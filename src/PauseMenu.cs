/*
 * Pauses and resumes play from a Pause input action or from UI buttons. Pausing sets
 * Time.timeScale to 0 and turns off each PlayerInput's non-Menu action maps, along with the
 * movement, weapon and pilot scripts beside it. Nothing happens until canPause is true, and
 * nothing happens while the audio manager's panel is open. The component owns its own
 * PlayerControls; it enables the Menu map along with the component and disposes the controls on
 * destroy.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Destructible2D;
using OverThrust.Global;
using OverThrust.Local.Player;

public class PauseMenu : MonoBehaviour {

    bool paused = false;

    [SerializeField] GameObject pauseMenu;
    [SerializeField] GameObject pauseMainBtn;
    public bool canPause = false;

    [SerializeField] D2dDestructibleSprite destructibleLevel;  // Reference to your destructible level

    AudioManager audioManager;
    GameObject audioManagerPanel;

    PlayerControls inputActions;
    InputAction pauseAction;

    /// <summary>
    /// The audio panel is taken to be the AudioManager's first child. With no AudioManager in the
    /// scene it stays null, and the audio checks below are skipped.
    /// </summary>
    void Awake() {
        inputActions = new PlayerControls();
        pauseAction = inputActions.Menu.Pause;
        pauseAction.performed += OnPausePerformed;
        audioManager = FindFirstObjectByType<AudioManager>();
        if (audioManager == null)
            return;
        audioManagerPanel = audioManager.transform.GetChild(0).gameObject;
    }

    void OnEnable() {
        inputActions?.Menu.Enable();
    }

    void OnDisable() {
        inputActions?.Menu.Disable();
    }

    public void AudioSettings() {
        if (audioManagerPanel == null)
            return;
        audioManagerPanel.SetActive(true);

        // Focuses the panel's first Button so that keyboard or gamepad navigation works at once.
        Button audioManagerDefaultButton = audioManagerPanel.GetComponentInChildren<Button>();
        if (audioManagerDefaultButton != null) {
            EventSystem.current.SetSelectedGameObject(audioManagerDefaultButton.gameObject);
        }
    }

    void OnDestroy() {
        if (pauseAction != null)
            pauseAction.performed -= OnPausePerformed;
        inputActions?.Dispose();
    }

    private void OnPausePerformed(InputAction.CallbackContext context) {
        PauseGame();
    }

    public void PauseGame() {

        // When canPause is false, unpausing is blocked as well as pausing.
        if (!canPause)
            return;

        // Prevent pausing the game if the audio settings are open (a scene without an audio
        // manager has none)
        if (audioManagerPanel != null && audioManagerPanel.activeSelf)
            return;

        paused = !paused;
        pauseMenu.SetActive(paused);

        if (paused) {
            // Music crossfades in AudioManager use unscaled time and carry on, while anything
            // driven by scaled time stops.
            Time.timeScale = 0;
            DisableAllControlsExceptMenu();
            EventSystem.current.SetSelectedGameObject(pauseMainBtn);
        }
        else {
            Time.timeScale = 1;
            EnableAllControls();
        }

    }
    private void DisableAllControlsExceptMenu() {
        // Access all player inputs in the scene
        foreach (var player in FindObjectsByType<PlayerInput>(FindObjectsSortMode.None)) {
            foreach (var actionMap in player.actions.actionMaps) {
                // This component's own PlayerControls is a separate instance that these loops
                // never touch, so its Pause action still fires while the game is paused.
                if (actionMap.name != "Menu") // Preserve "Menu" control scheme
                    actionMap.Disable();
            }
            // Ships and pilots read their own PlayerControls, which their scripts' OnDisable stops;
            // a left ship's PlayerInput is off and its controls stay off.
            foreach (var script in player.GetComponents<MonoBehaviour>()) {
                // This reads as player.enabled && (script is any of the three types), and only
                // scripts on the PlayerInput's own GameObject are found.
                if (player.enabled && script is MovementLogic or WeaponsLogic or PilotControlLogic)
                    script.enabled = false;
            }
        }
    }

    private void EnableAllControls() {
        // Access all player inputs in the scene
        foreach (var player in FindObjectsByType<PlayerInput>(FindObjectsSortMode.None)) {
            foreach (var actionMap in player.actions.actionMaps) {
                actionMap.Enable();
            }
            foreach (var script in player.GetComponents<MonoBehaviour>()) {
                if (player.enabled && script is MovementLogic or WeaponsLogic or PilotControlLogic)
                    script.enabled = true;
            }
        }
    }
    public void ResetGame() {
        // Cleared so the pause input cannot act during the reload. Time.timeScale is global, so it
        // would otherwise stay 0 in the reloaded scene.
        canPause = false;
        Time.timeScale = 1.0f;

        // Reload the scene without multiplying objects
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }
}
