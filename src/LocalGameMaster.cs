/*
 * Drives the local ship selection screen for one to four players. Start ranks each ship prefab's
 * movement, health and weapon stats against the others and builds a button per prefab on every
 * player's panel. Choosing a button stores that prefab for the player and shows its ranks on that
 * player's sliders. ChangePlayerCount shows or hides panels, and StartGame hands the chosen
 * prefabs and the player count to the GameController, then spawns each player under the name typed
 * for them. The ranks must exist before any selection, since UpdateValues reads them.
 */
using OverThrust.Local.Player;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LocalGameMaster : MonoBehaviour
{
    [SerializeField] private TMP_Text playerCountText;

    OverThrust.Local.Managers.GameController gameController;
    [SerializeField] TMP_InputField[] playerNameInputFields;
    [SerializeField] GameObject[] shipSelectionPanels;
    [SerializeField] GameObject[] playerCharacters;
    int playerCount = 1;
    /// <summary>
    /// One slot per possible player, indexed by player; StartGame passes the whole array to the
    /// GameController.
    /// </summary>
    GameObject[] selectedPrefabs = new GameObject[4];

    [SerializeField] Transform[] buttonPanels;
    [SerializeField] GameObject buttonPrefab;
    [SerializeField] Slider[] speedSlider;
    [SerializeField] Slider[] accelerationSlider;
    [SerializeField] Slider[] weightSlider;
    [SerializeField] Slider[] agilitySlider;
    [SerializeField] Slider[] healthSlider;
    [SerializeField] Slider[] damageSlider;
    [SerializeField] Slider[] ammoSlider;
    [SerializeField] TMP_Text[] turretType;
    [SerializeField] Slider[] firerateSlider;
    [SerializeField] Slider[] accuracySlider;

    /// <summary>
    /// Raw stats per prefab, in playerCharacters order; GetValues overwrites each value with its
    /// rank.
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

    /// <summary>
    /// Rank of each prefab for one stat, counting from 1 upward, as the sliders show it.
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

    /// <summary>
    /// For each button, the color it started with and its current green or white state; a
    /// deselected button returns to the second.
    /// </summary>
    Dictionary<GameObject, Color> originalButtonColors = new Dictionary<GameObject, Color>();
    Dictionary<GameObject, Color> activeButtonColors = new Dictionary<GameObject, Color>();

    private void Awake()
    {
        // Found once here, because StartGame and ChangePlayerCount both write to it.
        gameController = FindFirstObjectByType<OverThrust.Local.Managers.GameController>();
        playerCountText.text = playerCount.ToString();
    }

    /// <summary>
    /// Slider maxima and ranks come first, since PopulateCharacterButtons and SelectCharacter read
    /// them. All four slots are then preset to the first prefab, so each slider array needs four
    /// entries even with fewer players.
    /// </summary>
    void Start()
    {
        SetMaxValueForSliders(speedSlider);
        SetMaxValueForSliders(accelerationSlider);
        SetMaxValueForSliders(weightSlider);
        SetMaxValueForSliders(agilitySlider);
        SetMaxValueForSliders(healthSlider);
        SetMaxValueForSliders(damageSlider);
        SetMaxValueForSliders(ammoSlider);
        SetMaxValueForSliders(firerateSlider);
        SetMaxValueForSliders(accuracySlider);
        GetValues();
        PopulateCharacterButtons();
        SelectCharacter(0, 0);
        SelectCharacter(0, 1);
        SelectCharacter(0, 2);
        SelectCharacter(0, 3);

    }

    /// <summary>
    /// Every prefab needs MovementLogic, WeaponsLogic and PlayerHealthLogic components. Weight,
    /// fire rate and accuracy are ranked inversely, so the lowest value gets the highest rank.
    /// rotateSpeed feeds the agility ranks.
    /// </summary>
    void GetValues()
    {
        // initialize arrays
        InitializeValues();

        // populate arrays with values
        for (int i = 0; i < playerCharacters.Length; i++)
        {

            MovementLogic movementLogic = playerCharacters[i].GetComponent<MovementLogic>();
            WeaponsLogic weaponsLogic = playerCharacters[i].GetComponent<WeaponsLogic>();
            PlayerHealthLogic healthLogic = playerCharacters[i].GetComponent<PlayerHealthLogic>();

            speed[i] = movementLogic.maxSpeed;
            acceleration[i] = movementLogic.acceleration;
            weight[i] = movementLogic.weightFactor;
            rotateSpeed[i] = movementLogic.rotateSpeed;

            health[i] = healthLogic.maxHealth;
            damage[i] = weaponsLogic.mainDamage;
            ammoCount[i] = weaponsLogic.maxAmmoCount;
            fireRate[i] = weaponsLogic.mainFireRate;
            accuracy[i] = weaponsLogic.accuracy;
        }

        SortAndRankAttributes(speed);  
        SortAndRankAttributes(acceleration);  
        SortAndRankAttributes(weight, true);  
        SortAndRankAttributes(rotateSpeed); 
        
        SortAndRankAttributes(health); 
        SortAndRankAttributes(ammoCount);  
        SortAndRankAttributes(damage);  
        SortAndRankAttributes(fireRate, true);  
        SortAndRankAttributes(accuracy, true);

        // The arrays now hold whole-number ranks, so the int casts are exact.
        for (int i = 0; i < playerCharacters.Length; i++)
        {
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

    void InitializeValues()
    {
        // initialize values array based on number of ship prefabs available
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
    /// Replaces each value in place with its rank among the distinct values, and equal values share
    /// a rank. For example, {5, 8, 5} sorts to {5, 8} and gives {1, 2, 1}, while inverse {2, 3, 4}
    /// gives {3, 2, 1}. With ties, the top rank falls below the number of prefabs, which is the
    /// sliders' maximum.
    /// </summary>
    void SortAndRankAttributes(float[] attributes, bool inverse = false)
    {
        // temp dictionary
        Dictionary<float, int> sortedRanks = new Dictionary<float, int>();
        List<float> sortedValues = attributes.OrderBy(x => x).Distinct().ToList();     // add .Distinct to handle duplicate values

        // rank attributes and add to dictionary
        for (int i = 0; i < sortedValues.Count; i++)
        {

            // Handle inverse ranking where lower values are better
            int rank = inverse ? (sortedValues.Count - i) : (i + 1);
            sortedRanks[sortedValues[i]] = rank;

        }

        // update the original array with the ranks
        for (int i = 0; i < attributes.Length; i++)
        {
            // Every original value is a key, since the keys were taken from this same array.
            attributes[i] = sortedRanks[attributes[i]];
        }
    }

    /// <summary>
    /// The highest possible rank is the number of prefabs, reached only when no two values tie.
    /// </summary>
    void SetMaxValueForSliders(Slider[] sliders)
    {
        foreach (var slider in sliders)
        {
            slider.maxValue = playerCharacters.Length;
        }
    }

    /// <summary>
    /// The player's slot must already hold one of playerCharacters, because the rank lookups use it
    /// as the key.
    /// </summary>
    public void UpdateValues(int playerIndex)
    {
        WeaponsLogic weapons = selectedPrefabs[playerIndex].GetComponent<WeaponsLogic>();
        GameObject obj = selectedPrefabs[playerIndex];
        speedSlider[playerIndex].value = speedRanking[obj]; 
        accelerationSlider[playerIndex].value = accelerationRanking[obj];
        weightSlider[playerIndex].value = weightRanking[obj];
        agilitySlider[playerIndex].value = agilityRanking[obj];
        healthSlider[playerIndex].value = healthRanking[obj];
        ammoSlider[playerIndex].value = ammoRanking[obj];
        turretType[playerIndex].text = weapons.turretType.ToString();
        damageSlider[playerIndex].value = damageRanking[obj];
        firerateSlider[playerIndex].value = fireRateRanking[obj];
        accuracySlider[playerIndex].value = accuracyRanking[obj];
    }

    public void MainMenu()
    {
        // Pausing sets timeScale to 0, and the value would carry over into the loaded scene.
        Time.timeScale = 1f;
        SceneManager.LoadScene(0);
    }

    public void StartGame()
    {
        for (int i = 0; i < playerCount; i++)
        {
            // Any slot left empty falls back to the first prefab.
            if (selectedPrefabs[i] == null)
            {
                selectedPrefabs[i] = playerCharacters[0];
            }
            // Set once the choices are final, as the prefab asset is shared by every player's pick.
            selectedPrefabs[i].GetComponent<OverThrust.Local.Player.PlayerLogic>().originalIndex = i; // Assign the original player index to the selected prefab
        }

        // The whole four-slot array is passed; slots past playerCount keep whatever Start or
        // earlier picks put there.
        gameController.playerPrefabs = selectedPrefabs;
        gameController.activePlayerCount = playerCount;

        for (int i = 0; i < playerCount; i++)
        {
            // The spawn coroutine runs on this component, so it stops if this object is disabled
            // or destroyed.
            StartCoroutine(gameController.SpawnPlayer(playerNameInputFields[i].text, i));
        }
    }

    /// <summary>
    /// Expects a step of 1 or -1 and keeps the count within 1 to 4. The panel of the player being
    /// added or removed is toggled rather than set. Going from 2 to 3 or from 3 to 2, for example,
    /// both flip panel index 2, so the panels must start out matching a count of 1.
    /// </summary>
    public void ChangePlayerCount(int value)
    {
        if ((playerCount == 1 && value == -1) || (playerCount == 4 && value == 1))
        {
            return;
        }
        else
        {
            playerCount += value;
            gameController.activePlayerCount = playerCount;
            playerCountText.text = playerCount.ToString();
            if (value == 1)
            {
                shipSelectionPanels[playerCount - 1].gameObject.SetActive(!shipSelectionPanels[playerCount - 1].gameObject.activeSelf);
            }
            else
            {
                shipSelectionPanels[playerCount].gameObject.SetActive(!shipSelectionPanels[playerCount].gameObject.activeSelf);
            }
        }
    }

    /// <summary>
    /// Each panel gets one button per prefab in playerCharacters order, and
    /// UpdateButtonSelectionStates relies on that order by matching child index to character index.
    /// Clicks select the ship and recolor the panel. EventTrigger entries tint buttons as
    /// navigation selects and deselects them.
    /// </summary>
    void PopulateCharacterButtons()
    {
        for (int playerIndex = 0; playerIndex < buttonPanels.Length; playerIndex++)
        {
            bool firstButtonActivated = false;
            Transform buttonPanel = buttonPanels[playerIndex].transform;

            foreach (var character in playerCharacters)
            {
                int localCharacterIndex;
                int localPlayerIndex;

                GameObject buttonObj = Instantiate(buttonPrefab, buttonPanel);

                GameObject mask = buttonObj.transform.GetChild(0).gameObject;
                SpriteRenderer characterSprite = character.GetComponent<SpriteRenderer>();

                if (characterSprite == null)
                {
                    Debug.LogWarning("SpriteRenderer not found on character: " + character.name);
                    continue;
                }

                Image buttonImage = mask.GetComponent<Image>();
                buttonImage.sprite = characterSprite.sprite;

                if (buttonImage != null)
                {
                    originalButtonColors[buttonObj] = buttonImage.color; // Store the original button color
                    activeButtonColors[buttonObj] = buttonImage.color; // Store the original active button color
                }

                // IndexOf finds the first match, so a prefab listed twice maps to its first
                // position.
                localCharacterIndex = System.Array.IndexOf(playerCharacters, character);
                // playerIndex is one variable shared by the whole for loop, so the click handler
                // captures this copy. Capturing playerIndex itself would give every handler its
                // final value, buttonPanels.Length.
                localPlayerIndex = playerIndex;

                Button characterSelect = buttonObj.GetComponent<Button>();
                characterSelect.onClick.AddListener(() =>
                {
                    SelectCharacter(localCharacterIndex, localPlayerIndex); // Update the player's character
                    UpdateButtonSelectionStates(localPlayerIndex, localCharacterIndex);
                });

                EventTrigger trigger = buttonObj.GetComponent<EventTrigger>() ?? buttonObj.gameObject.AddComponent<EventTrigger>();

                EventTrigger.Entry selectEntry = new EventTrigger.Entry { eventID = EventTriggerType.Select };
                selectEntry.callback.AddListener((data) => OnButtonSelected(data));
                trigger.triggers.Add(selectEntry);

                EventTrigger.Entry deselectEntry = new EventTrigger.Entry { eventID = EventTriggerType.Deselect };
                deselectEntry.callback.AddListener((data) => OnButtonDeselected(data));
                trigger.triggers.Add(deselectEntry);

                // Activate the first button of each panel only once
                if (!firstButtonActivated)
                {
                    // The first ship with a sprite becomes each panel's initial pick and is shown
                    // green.
                    SelectCharacter(localCharacterIndex, localPlayerIndex); // Set character and update ship stats
                    UpdateButtonSelectionStates(localPlayerIndex, localCharacterIndex); // Update button colors
                    firstButtonActivated = true; // Mark the first button as activated
                }
            }
        }
    }

    /// <summary>
    /// Paints green the button whose child index equals the chosen character, and paints every
    /// other button in the panel white.
    /// </summary>
    private void UpdateButtonSelectionStates(int playerIndex, int selectedCharacterIndex)
    {
        Transform buttonPanel = buttonPanels[playerIndex].transform;

        for (int i = 0; i < buttonPanel.childCount; i++)
        {
            GameObject buttonObj = buttonPanel.GetChild(i).gameObject;
            bool isSelected = (i == selectedCharacterIndex);
            SetButtonActive(buttonObj, isSelected);
        }
    }

    /// <summary>
    /// Colors the button and its first child alike and records the color, so a later deselect
    /// returns to it instead of keeping the focus tint.
    /// </summary>
    private void SetButtonActive(GameObject button, bool isActive)
    {
        Image buttonImage = button.GetComponent<Image>();
        Image childImage = button.transform.GetChild(0).GetComponent<Image>();

        if (buttonImage != null && childImage != null)
        {
            // Save the original color only once
            if (!originalButtonColors.ContainsKey(button))
            {
                originalButtonColors[button] = buttonImage.color;
            }

            // Set color to green if active, white if inactive
            Color targetColor = isActive ? Color.green : Color.white;
            buttonImage.color = targetColor;
            childImage.color = targetColor;
            activeButtonColors[button] = targetColor;
        }
    }

    /// <summary>
    /// Tints the button light green while it has focus; OnButtonDeselected restores its recorded
    /// color.
    /// </summary>
    private void OnButtonSelected(BaseEventData eventData)
    {
        GameObject selectedButton = eventData.selectedObject;
        SetButtonSelectionColor(selectedButton, true);
    }

    private void OnButtonDeselected(BaseEventData eventData)
    {
        GameObject deselectedButton = eventData.selectedObject;
        SetButtonSelectionColor(deselectedButton, false);
    }

    /// <summary>
    /// The starting color is used only for a button with no recorded active color;
    /// PopulateCharacterButtons records both for every button it sets up.
    /// </summary>
    private void SetButtonSelectionColor(GameObject button, bool isSelected)
    {
        Image buttonImage = button.GetComponent<Image>();
        Image childImage = button.transform.GetChild(0).GetComponent<Image>();

        if (buttonImage != null && childImage != null)
        {
            if (isSelected)
            {
                Color selectedColor = new Color(0.7f, 1f, 0.7f); // Light green for selection
                buttonImage.color = selectedColor;
                childImage.color = selectedColor;
            }
            else
            {
                // Revert to original color if not selected
                Color revertColor = activeButtonColors.ContainsKey(button)
                                    ? activeButtonColors[button]
                                    : originalButtonColors[button];
                buttonImage.color = revertColor;
                childImage.color = revertColor;
            }
        }
    }

    /// <summary>
    /// character indexes playerCharacters, and playerIndex indexes the four slots and the
    /// per-player slider arrays.
    /// </summary>
    public void SelectCharacter(int character, int playerIndex)
    {
        selectedPrefabs[playerIndex] = playerCharacters[character];
        UpdateValues(playerIndex);
    }
}
