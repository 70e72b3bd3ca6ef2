/*
 * Provides an on-screen keyboard for typing into TextMeshPro input fields with a gamepad, kept as
 * a single instance across scene loads. Start builds one button per entry in the keys array and
 * hides the panel. PopUp acts only when the last used device was a gamepad: it disables every
 * active Selectable, shows the panel, binds to the currently selected input field and mirrors that
 * field's name and text. Key, Space and BackSpace presses edit the field's text and copy it to the
 * preview label. Enter, also fired by the menu Back action, closes the keyboard over several
 * frames and restores the saved interactable states.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace OverThrust.Global
{
    public class VirtualKeyboard : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; any later copy destroys itself, so only this one subscribes to
        /// the input actions.
        /// </summary>
        public static VirtualKeyboard instance;

        private InputTracker inputTracker;

        [SerializeField] private GameObject buttonPrefab;
        [SerializeField] private TMP_Text textFieldName;
        [SerializeField] private TMP_Text textFieldToPush;
        [SerializeField] private Transform buttonContainer;
        [SerializeField] private GameObject virtualKeyboard;

        /// <summary>
        /// The first key button created; PopUp moves selection here one frame after showing the
        /// panel.
        /// </summary>
        private GameObject firstSelected;

        /// <summary>
        /// Stored in upper case to match isUppercase starting true; UpdateKeyLabels derives the
        /// lowercase labels with ToLower, and non-letters such as "+" stay unchanged.
        /// </summary>
        private string[] keys = new string[]
        {
        "1","2","3","4","5","6","7","8","9","0","+",
        "Q","W","E","R","T","Y","U","I","O","P","Å",
        "A","S","D","F","G","H","J","K","L","Ö","Ä","<",
        "Z","X","C","V","B","N","M",",",".","-"
        };

        private Button[] keyboardButtons;

        /// <summary>
        /// Works like a one-shot shift: typing a letter while this is true flips it to false.
        /// </summary>
        private bool isUppercase = true;
        /// <summary>
        /// Cleared by Enter and set again three frames later, so any PopUp call during that
        /// teardown returns at once.
        /// </summary>
        private bool allowPopUp = true;
        private TMP_InputField currentInputField;

        private List<Selectable> allSelectables = new();
        /// <summary>
        /// Maps each Selectable disabled by PopUp to its interactable value from before the pop-up,
        /// so Enter can put each one back.
        /// </summary>
        private Dictionary<Selectable, bool> originalInteractableState = new();

        // Input System
        private PlayerControls actions;
        private InputAction cancelAction;
        private InputAction toggleAction;

        /// <summary>
        /// The duplicate's early return leaves its actions null, which is why OnEnable, OnDisable
        /// and OnDestroy use null checks.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (instance != this)
            {
                Destroy(gameObject);
                return;
            }

            inputTracker = FindFirstObjectByType<InputTracker>();

            actions = new PlayerControls();

            cancelAction = actions.Menu.Back;
            cancelAction.performed += OnCancelPerformed;

            toggleAction = actions.Menu.Toggle;
            toggleAction.performed += OnTogglePerformed;
        }

        private void Start()
        {
            keyboardButtons = new Button[keys.Length];
            PopulateKeyboard();
            // PopulateKeyboard selected the first key; this hands selection back to the scene's
            // configured first object before the panel is hidden.
            EventSystem.current.SetSelectedGameObject(EventSystem.current.firstSelectedGameObject);
            virtualKeyboard.SetActive(false);
        }

        public void PopUp()
        {
            if (!allowPopUp) return;

            if (inputTracker.GetLastUsedDevice() is not Gamepad) return;

            // Runs while the panel is still inactive; FindObjectsByType skips inactive objects by
            // default, so the keyboard's own buttons are not disabled.
            BuildAndDisableSelectables();
            virtualKeyboard.SetActive(true);
            // Reads the selection before SelectFirstKeyNextFrame moves it, so PopUp must be called
            // while the target input field is the selected object.
            currentInputField = FindActiveInputField();
            textFieldName.text = currentInputField.name;
            textFieldToPush.text = currentInputField.text;
            StartCoroutine(SelectFirstKeyNextFrame());
        }

        private System.Collections.IEnumerator SelectFirstKeyNextFrame()
        {
            // Wait one frame for EventSystem to clear
            yield return null;
            if (firstSelected != null)
                EventSystem.current.SetSelectedGameObject(firstSelected);
        }

        private TMP_InputField FindActiveInputField()
        {
            if (EventSystem.current.currentSelectedGameObject != null)
                return EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>();

            return null;
        }

        private void PopulateKeyboard()
        {
            for (int i = 0; i < keys.Length; i++)
            {
                GameObject buttonObj = Instantiate(buttonPrefab, buttonContainer);
                keyboardButtons[i] = buttonObj.GetComponent<Button>();

                TMP_Text buttonText = keyboardButtons[i].GetComponentInChildren<TMP_Text>();
                buttonText.text = keys[i];
                // Number keys get a larger font and no margin.
                if (int.TryParse(keys[i], out _))
                {
                    buttonText.fontSize = 50;
                    buttonText.margin = new Vector4(0, 0, 0, 0);
                }

                // Passes the label's text at click time rather than keys[i], so after
                // UpdateKeyLabels each key types the case it shows.
                keyboardButtons[i].onClick.AddListener(() => KeyPressed(buttonText.text));

                if (firstSelected == null)
                {
                    firstSelected = buttonObj;
                    EventSystem.current.SetSelectedGameObject(firstSelected);
                }
            }
        }

        // Input System event handlers 
        private void OnCancelPerformed(InputAction.CallbackContext context) => Enter();
        private void OnTogglePerformed(InputAction.CallbackContext context) => ToggleCase();

        public void ToggleCase()
        {
            isUppercase = !isUppercase;
            UpdateKeyLabels();
        }

        private void UpdateKeyLabels()
        {
            for (int i = 0; i < keyboardButtons.Length; i++)
            {
                // Example: "Å" becomes "å" in lower case, while "7" or "," comes back unchanged.
                string newLabel = isUppercase ? keys[i].ToUpper() : keys[i].ToLower();
                keyboardButtons[i].GetComponentInChildren<TMP_Text>().text = newLabel;
            }
        }

        public void Space()
        {
            // Space, BackSpace and key presses all rewrite textFieldToPush after each edit so the
            // preview matches the field.
            currentInputField.text += " ";
            textFieldToPush.text = currentInputField.text;
        }

        public void BackSpace()
        {
            // Empty text is left untouched; otherwise the last character is dropped, so "Ab"
            // becomes "A".
            if (currentInputField.text.Length > 0)
            {
                currentInputField.text = currentInputField.text.Remove(currentInputField.text.Length - 1, 1);
                textFieldToPush.text = currentInputField.text;
            }
        }

        public void Enter()
        {
            if (currentInputField == null)
                return;

            // Teardown timeline from the frame Enter runs: frame 0 reselects the field, frame 1
            // hides the panel and restores selectables, frame 2 deactivates the field and drops
            // the reference, and frame 3 lets PopUp work again.
            allowPopUp = false;
            StartCoroutine(DeactivateInputFieldNextFrame());
        }

        private System.Collections.IEnumerator DeactivateInputFieldNextFrame()
        {
            // Keep the field selected during this frame
            currentInputField.Select();
            // Wait for keyboard button click to fully process
            yield return null;

            // Hide keyboard and restore selectables
            virtualKeyboard.SetActive(false);
            RestoreAndClearSelectables();

            // Wait one more frame before deactivating to prevent Enter event propagation
            yield return null;
            currentInputField.DeactivateInputField(false);
            currentInputField = null;

            // Allow pop-up again next frame
            yield return null;
            allowPopUp = true;
        }

        private void KeyPressed(string key)
        {
            if (currentInputField == null)
                return;

            // Checks the key before toggling, so pressing "A" in upper case appends "A" and then
            // switches the labels to lower case; digits and punctuation leave the case alone.
            if (char.IsLetter(key[0]) && isUppercase)
                ToggleCase();

            currentInputField.text += key;
            textFieldToPush.text = currentInputField.text;
        }

        private void BuildAndDisableSelectables()
        {
            allSelectables = new List<Selectable>(FindObjectsByType<Selectable>(FindObjectsSortMode.None));
            // A new dictionary each pop-up means states from an earlier session never carry over.
            originalInteractableState = new Dictionary<Selectable, bool>();
            foreach (var s in allSelectables)
            {
                originalInteractableState[s] = s.interactable;
                s.interactable = false;
            }
        }

        private void RestoreAndClearSelectables()
        {
            foreach (var s in allSelectables)
            {
                // Selectables destroyed while the keyboard was open are still keys in the map, so
                // they are skipped as destroyed.
                if (s != null && originalInteractableState.ContainsKey(s))
                    s.interactable = originalInteractableState[s];
            }
            // Emptied so the next pop-up starts from a fresh snapshot.
            allSelectables.Clear();
            originalInteractableState.Clear();
        }

        private void OnEnable()
        {
            cancelAction?.Enable();
            toggleAction?.Enable();
        }

        private void OnDisable()
        {
            cancelAction?.Disable();
            toggleAction?.Disable();
        }

        private void OnDestroy()
        {
            if (cancelAction != null)
            {
                cancelAction.performed -= OnCancelPerformed;
                cancelAction.Disable();
            }
            if (toggleAction != null)
            {
                toggleAction.performed -= OnTogglePerformed;
                toggleAction.Disable();
            }
            // Runs last, after both handlers are removed and both actions disabled.
            actions?.Dispose();
        }
    }
}
