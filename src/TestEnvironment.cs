/*
 * Starts a local test game when the scene loads: it finds the GameController, fills every player
 * slot with the first default prefab, gives the controller those prefabs and the player count,
 * then starts one spawn coroutine per player with a name from playerNames.
 */
using OverThrust.Local.Managers;
using UnityEngine;

public class TestEnvironment : MonoBehaviour
{
    [SerializeField] private GameObject[] defaultPrefab;
    private GameObject[] selectedPrefabs;

    private GameController gameController;

    [SerializeField] private string[] playerNames;
    private int playerCount = 1; // Set to desired player count

    private void Start()
    {
        // A new array has only null entries, so StartGame always puts defaultPrefab[0] into every
        // slot.
        selectedPrefabs = new GameObject[playerCount];

        gameController = FindFirstObjectByType<GameController>();

        StartGame();
    }

    public void StartGame()
    {
        // Set to default prefab if none selected
        for (int i = 0; i < playerCount; i++)
        {
            if (selectedPrefabs[i] == null) selectedPrefabs[i] = defaultPrefab[0];
        }

        gameController.playerPrefabs = selectedPrefabs;

        // Spawn players
        gameController.activePlayerCount = playerCount;

        for (int i = 0; i < playerCount; i++)
        {
            // playerNames must hold at least playerCount entries.
            StartCoroutine(gameController.SpawnPlayer(playerNames[i], i));
        }
    }
}
