/*
 * Drives the ship-selection screen and the in-game pause menu. At Start it reads movement, health
 * and weapon stats from each ship prefab in playerCharacters, turns each stat into a rank among
 * the ships, and stores those ranks per ship so UpdateValues can show them on sliders whose
 * maximum is the ship count. One button is built per ship. Clicking a button selects that ship and
 * colours the chosen button green, while focus events tint a button light green and restore its
 * stored colour on deselect. The pause input toggles the pause menu unless the audio panel is
 * open, and the exit actions shut the network runner down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using OverThrust.Network.Player;
using OverThrust.Global;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OverThrust.Network.Managers{
public class NetworkMainMenuManager : MonoBehaviour{
    /// <summary>
    /// Rank of each ship for one stat, keyed by ship prefab. GetValues fills these and UpdateValues
    /// reads them, so UpdateValues throws for a ship that has no entry here.
    /// </summary>
    Dictionary<GameObject, int> speedRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> accelerationRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> weightRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> agilityRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> healthRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> ammoRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> damageRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> fireRateRanking = new Dictionary<GameObject, int>();
    Dictionary<GameObject, int> accuracyRanking = new Dictionary<GameObject, int>();

    [Header("Player stats")] 
    [SerializeField] private GameObject buttonPrefab;
    [SerializeField] private Transform buttonPanel;
    [SerializeField] private GameObject[] playerCharacters;
    
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text description;
    [SerializeField] private Slider speedSlider, accelerationSlider, weightSlider;
    [SerializeField] private Slider agilitySlider, healthSlider, ammoSlider;
    [SerializeField] private TMP_Text turretType;
    [SerializeField] private Slider damageSlider, firerateSlider, accuracySlider;
    
    /// <summary>
    /// Image colour each button had when it was built; a deselect uses it only if
    /// activeButtonColors has no entry for that button.
    /// </summary>
    private Dictionary<GameObject, Color> originalButtonColors = new Dictionary<GameObject, Color>();
    /// <summary>
    /// Current selection colour per button (green for the chosen ship, white otherwise), restored
    /// when keyboard or gamepad focus leaves the button.
    /// </summary>
    private Dictionary<GameObject, Color> activeButtonColors = new Dictionary<GameObject, Color>();

    [HideInInspector] public GameObject selectedPlayer;
    
    /// <summary>
    /// These arrays run parallel to playerCharacters by index. GetValues first fills them with raw
    /// stats, then SortAndRankAttributes overwrites each one in place with ranks.
    /// </summary>
    float[] speed;
    float[] acceleration;
    float[] weight;
    float[] rotateSpeed;
    float[] health;
    float[] damage;
    float[] ammoCount;
    float[] fireRate;
    float[] accuracy;
    
    [Header("Menu options")]
    private bool menuIsOpen;
    [SerializeField] private GameObject pauseMenu;
    [SerializeField] private GameObject pauseMainBtn;
    [SerializeField] private GameObject mainMenu;
    private AudioManager audioManager;
    private GameObject audioManagerPanel;

    private PlayerControls inputActions;
    private InputAction pauseAction;

    
    #region DefaultMethods

    private void Awake()
    {
        // The input actions are created here so that OnEnable, which runs after Awake, can enable
        // the Network map. OnDestroy removes the pause handler and disposes the actions.
        inputActions = new PlayerControls();
        
        pauseAction = inputActions.Network.Pause;
        
        pauseAction.performed += OnPausePerformed;
    }

    private void OnEnable()
    {
        inputActions?.Network.Enable();
    }

    private void OnDisable()
    {
        inputActions?.Network.Disable();
    }

    private void OnDestroy()
    {
        if (pauseAction != null)
        {
            pauseAction.performed -= OnPausePerformed;
        }
        
        inputActions?.Dispose();
    }
    
    private void Start()
    {
        audioManager = FindFirstObjectByType<AudioManager>();
        // The AudioManager's first child is treated as its settings panel; OpenMenu ignores pause
        // while that panel is active.
        audioManagerPanel = audioManager.transform.GetChild(0).gameObject;
        
        // Ranks run from 1 up to the number of distinct values, which is at most the ship count,
        // so that count is the slider maximum.
        SetMaxValueForSliders(speedSlider);
        SetMaxValueForSliders(accelerationSlider);
        SetMaxValueForSliders(weightSlider);
        SetMaxValueForSliders(agilitySlider);
        SetMaxValueForSliders(healthSlider);
        SetMaxValueForSliders(damageSlider);
        SetMaxValueForSliders(ammoSlider);
        SetMaxValueForSliders(firerateSlider);
        SetMaxValueForSliders(accuracySlider);
        
        // The rankings must exist before the buttons are built, because building them selects a
        // ship and calls UpdateValues.
        GetValues();
        
        PopulateCharacterButtons();
        // The button loop already selects the first ship that has a SpriteRenderer; index 0 is
        // only the fallback when no ship has one.
        if (selectedPlayer == null)
            SelectCharacter(0);
    }
    
    /// <summary>
    /// Every ship prefab needs NetworkMovementLogic, NetworkWeaponsLogic and
    /// NetworkPlayerHealthLogic components for these reads. Weight, fire rate and accuracy are
    /// ranked inversely, so their smallest raw value gets the top rank.
    /// </summary>
    private void GetValues()
    {
        InitializeValues();

        for (var i = 0; i < playerCharacters.Length; i++)
        {
            var movementLogic = playerCharacters[i].GetComponent<NetworkMovementLogic>();
            var weaponLogic = playerCharacters[i].GetComponent<NetworkWeaponsLogic>();
            var healthLogic = playerCharacters[i].GetComponent<NetworkPlayerHealthLogic>();

            speed[i] = movementLogic.maxSpeed;
            acceleration[i] = movementLogic.acceleration;
            weight[i] = movementLogic.weightFactor;
            rotateSpeed[i] = movementLogic.rotateSpeed;
            health[i] = healthLogic.maxHealth;
            damage[i] = weaponLogic.mainDamage;
            ammoCount[i] = weaponLogic.maxAmmoCount;
            fireRate[i] = weaponLogic.mainFireRate;
            accuracy[i] = weaponLogic.accuracy;
        }
        
        SortAndRankAttributes(speed);
        SortAndRankAttributes(acceleration);
        SortAndRankAttributes(weight, inverse:true);
        SortAndRankAttributes(rotateSpeed);
        SortAndRankAttributes(health);
        SortAndRankAttributes(ammoCount);
        SortAndRankAttributes(damage);
        SortAndRankAttributes(fireRate, inverse:true);
        SortAndRankAttributes(accuracy, inverse:true);
        
        for (var i = 0; i < playerCharacters.Length; i++)
        {
            // The ranks are whole numbers stored as floats, so the cast loses nothing.
            speedRanking[playerCharacters[i]] = (int)speed[i];
            accelerationRanking[playerCharacters[i]] = (int)acceleration[i];
            weightRanking[playerCharacters[i]] = (int)weight[i];
            agilityRanking[playerCharacters[i]] = (int)rotateSpeed[i];
            healthRanking[playerCharacters[i]] = (int)health[i];
            ammoRanking[playerCharacters[i]] = (int)ammoCount[i];
            damageRanking[playerCharacters[i]] = (int)damage[i];
            fireRateRanking[playerCharacters[i]] = (int)fireRate[i];
            accuracyRanking[playerCharacters[i]] = (int)accuracy[i];
        }
    }

    private void InitializeValues()
    {
        speed = new float[playerCharacters.Length];
        acceleration = new float[playerCharacters.Length];
        weight = new float[playerCharacters.Length];
        rotateSpeed = new float[playerCharacters.Length];
        health = new float[playerCharacters.Length];
        damage = new float[playerCharacters.Length];
        ammoCount = new float[playerCharacters.Length];
        fireRate = new float[playerCharacters.Length];
        accuracy = new float[playerCharacters.Length];
    }

    /// <summary>
    /// Replaces each value with its rank among the distinct values in ascending order, so equal
    /// values share a rank. For example, [10, 20, 10, 30] gives the unique list [10, 20, 30] and
    /// becomes [1, 2, 1, 3]. With inverse the rank is Count - i, so the same input becomes [3, 2,
    /// 3, 1].
    /// </summary>
    private void SortAndRankAttributes(float[] attributes, bool inverse = false)
    {
        var rankings = new Dictionary<float, int>();
        var uniqueAttributes = attributes.OrderBy(x => x).Distinct().ToList();
        
        for(var i = 0; i < uniqueAttributes.Count; i++)
        {
            int rank;
            
            if (inverse)
            {
                rank = uniqueAttributes.Count - i;
            }
            else
            {
                rank = i + 1;
            }
            
            rankings[uniqueAttributes[i]] = rank;
        }
        
        for(var i = 0; i < attributes.Length; i++)
        {
            // Each lookup uses the exact float that built the table, so every value has a key.
            attributes[i] = rankings[attributes[i]];
        }
    }
    
    private void SetMaxValueForSliders(Slider slider)
    {
        slider.maxValue = playerCharacters.Length;
    }

    /// <summary>
    /// Requires selectedPlayer to be one of the ranked ships, with a NetworkPlayerLogic and a
    /// NetworkWeaponsLogic. Each slider shows that ship's rank for one stat.
    /// </summary>
    public void UpdateValues()
    {
        var weaponsLogic = selectedPlayer.GetComponent<NetworkWeaponsLogic>();
        var playerLogic = selectedPlayer.GetComponent<NetworkPlayerLogic>();
        titleText.text = playerLogic.shipName;
        description.text = playerLogic.description;
        speedSlider.value = speedRanking[selectedPlayer];
        accelerationSlider.value = accelerationRanking[selectedPlayer];
        weightSlider.value = weightRanking[selectedPlayer];
        agilitySlider.value = agilityRanking[selectedPlayer];
        healthSlider.value = healthRanking[selectedPlayer];
        ammoSlider.value = ammoRanking[selectedPlayer];
        turretType.text = weaponsLogic.turretType.ToString();
        damageSlider.value = damageRanking[selectedPlayer];
        firerateSlider.value = fireRateRanking[selectedPlayer];
        accuracySlider.value = accuracyRanking[selectedPlayer];
    }
    
    /// <summary>
    /// Builds one button per ship under buttonPanel, in playerCharacters order.
    /// </summary>
    private void PopulateCharacterButtons()
    {
        var firstButtonActivated = false;
        
        // A ship without a SpriteRenderer keeps a hidden button, so button child indices stay in
        // step with playerCharacters indices.
        foreach (var character in playerCharacters)
        {
            var newButton = Instantiate(buttonPrefab, buttonPanel);
            // The prefab's first child holds the ship picture. SetButtonActive and
            // SetButtonSelectionColor colour this child together with the root Image.
            var buttonImage = newButton.transform.GetChild(0).gameObject;
            
            var characterSpriteRenderer = character.GetComponent<SpriteRenderer>();

            if (characterSpriteRenderer == null)
            {
                Debug.LogWarning("SpriteRenderer not found on character: " + character.name);
                newButton.SetActive(false);
                continue;
            }

            var buttonImageComponent = buttonImage.GetComponent<Image>();
            buttonImageComponent.sprite = characterSpriteRenderer.sprite;
            
            if (buttonImageComponent != null)
            {
                // Both maps start at the Image's own colour until SetButtonActive records a
                // selection colour.
                originalButtonColors[newButton] = buttonImageComponent.color;
                activeButtonColors[newButton] = buttonImageComponent.color;
            }
            
            // IndexOf returns the first match, so a prefab listed twice maps both of its buttons
            // to the first index.
            var characterIndex = Array.IndexOf(playerCharacters, character);

            var buttonComponent = newButton.GetComponent<Button>();
            // characterIndex is declared inside the loop body, so each listener keeps its own
            // index.
            buttonComponent.onClick.AddListener(() => 
            {
                SelectCharacter(characterIndex);
                UpdateButtonSelectionStates(characterIndex);
            });

            // Reuses an EventTrigger already on the prefab if there is one, and adds one
            // otherwise.
            var eventTrigger = newButton.GetComponent<EventTrigger>() 
                               ?? newButton.gameObject.AddComponent<EventTrigger>();

            // Select and Deselect fire when keyboard or gamepad navigation moves focus. They give
            // a light tint that is separate from the green click selection.
            var selectEntry = new EventTrigger.Entry 
            { 
                eventID = EventTriggerType.Select 
            };
            
            selectEntry.callback.AddListener((data) => 
            { 
                OnButtonSelected(data);
            });
            
            eventTrigger.triggers.Add(selectEntry);

            var deselectEntry = new EventTrigger.Entry 
            { 
                eventID = EventTriggerType.Deselect 
            };
            
            deselectEntry.callback.AddListener((data) => 
            { 
                OnButtonDeselected(data);
            });
            
            eventTrigger.triggers.Add(deselectEntry);

            if (!firstButtonActivated)
            {
                SelectCharacter(characterIndex);
                UpdateButtonSelectionStates(characterIndex);
                firstButtonActivated = true;
            }
        }
    }
    
    /// <summary>
    /// The button's position under buttonPanel is compared with the ship index; a skipped ship's
    /// hidden button keeps them matched.
    /// </summary>
    private void UpdateButtonSelectionStates(int selectedCharacterIndex)
    {
        for (var i = 0; i < buttonPanel.childCount; i++)
        {
            var button = buttonPanel.GetChild(i).gameObject;
            var isActive = i == selectedCharacterIndex;

            SetButtonActive(button, isActive);
        }
    }
    
    /// <summary>
    /// Colours both the button Image and its first child Image green for the chosen ship and white
    /// otherwise. It records that colour in activeButtonColors so a later deselect restores it
    /// instead of leaving the focus tint. A button lacking either Image is left unchanged.
    /// </summary>
    private void SetButtonActive(GameObject button, bool isActive)
    {
        var buttonComponent = button.GetComponent<Image>();
        var childImageComponent = button.transform.GetChild(0).GetComponent<Image>();
        
        if (buttonComponent == null || childImageComponent == null)
            return;
        
        if (!originalButtonColors.ContainsKey(button))
        {
            originalButtonColors[button] = buttonComponent.color;
        }
        
        var targetColor = isActive 
            ? Color.green 
            : Color.white;
        
        buttonComponent.color = targetColor;
        childImageComponent.color = targetColor;
        
        activeButtonColors[button] = targetColor;
    }

    /// <summary>
    /// character is an index into playerCharacters and must be in range, so the fallback in Start
    /// needs at least one ship.
    /// </summary>
    public void SelectCharacter(int character)
    {
        selectedPlayer = playerCharacters[character];
        UpdateValues(); 
    }
    
    private void OnButtonSelected(BaseEventData eventData)
    {
        var selectedObject = eventData.selectedObject;
        
        SetButtonSelectionColor(selectedObject, true);
    }
    
    private void OnButtonDeselected(BaseEventData eventData)
    {
        var deselectedObject = eventData.selectedObject;
        
        SetButtonSelectionColor(deselectedObject, false);
    }
    
    /// <summary>
    /// A selected button gets a light green tint (0.7, 1, 0.7). On deselect the button returns to
    /// its stored selection colour, so the clicked ship stays green and the others stay white.
    /// </summary>
    private void SetButtonSelectionColor(GameObject button, bool isSelected)
    {
        var buttonComponent = button.GetComponent<Image>();
        var childImageComponent = button.transform.GetChild(0).GetComponent<Image>();

        if (buttonComponent == null || childImageComponent == null)
            return;
        
        if (isSelected)
        {
            var selectColor = new Color(0.7f, 1f, 0.7f);
            
            buttonComponent.color = selectColor;
            childImageComponent.color = selectColor;
        }
        else
        {
            var restorationColor = activeButtonColors.ContainsKey(button) 
                ? activeButtonColors[button] 
                : originalButtonColors[button];
            
            buttonComponent.color = restorationColor;
            childImageComponent.color = restorationColor;
        }
    }
    
    #endregion

    #region MenuManagement
    
    private void OnPausePerformed(InputAction.CallbackContext context)
    {
        OpenMenu();
    }
    
    public void OpenMenu()
    {
        // Pause is ignored while the audio settings panel is open, so the pause menu cannot toggle
        // underneath it.
        if (audioManagerPanel.activeSelf)
        {
            return;
        }
        
        // Focus moves to the pause menu's main button for keyboard and gamepad navigation; this
        // also happens when the call closes the menu.
        EventSystem.current.SetSelectedGameObject(pauseMainBtn);
                    
        menuIsOpen = !menuIsOpen;
        pauseMenu.SetActive(menuIsOpen);
    }
    
    /// <summary>
    /// Opens the AudioManager's first child, the same panel OpenMenu checks, and focuses that
    /// panel's first Button so navigation can start there.
    /// </summary>
    public void AudioSettings()
    {
        var audioManager = FindFirstObjectByType<AudioManager>();

        var audioManagerCanvas = audioManager.transform.GetChild(0).gameObject;
        audioManagerCanvas.SetActive(true);

        var firstButton = audioManagerPanel.GetComponentInChildren<Button>();
        if (firstButton != null)
        {
            EventSystem.current.SetSelectedGameObject(firstButton.gameObject);
        }
    }

    public void ExitRoom()
    {
        // OpenMenu toggles, so calling this from the open pause menu closes it.
        OpenMenu();
        
        var networkManager = FindFirstObjectByType<NetworkManager>();
        // The NetworkManager's AudioListener is switched back on before shutdown. The runner's
        // shutdown callback then restores the menus and starts a fresh runner.
        networkManager.audioListener.enabled = true;
        networkManager.GetComponent<NetworkRunner>().Shutdown();
    }

    public void MainMenu()
    {
        var networkManager = FindFirstObjectByType<NetworkManager>();
        networkManager.GetComponent<NetworkRunner>().Shutdown();
        
        // The time scale is reset before loading build index 0, so the loaded scene does not
        // inherit a changed scale.
        Time.timeScale = 1;
        SceneManager.LoadScene(0);
    }
    
    #endregion
}
}
