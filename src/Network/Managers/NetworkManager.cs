/*
 * Owns the Fusion NetworkRunner for this client and implements its callbacks to drive the menus.
 * At Start a runner is added and sent to the ClientServer lobby, where session list updates
 * rebuild the room list UI. CreateRoom hosts a named session, while JoinRoom and JoinRandomRoom
 * start as a client; each of them hides the menu panels. When the local player joins, it spawns
 * through the game controller and loads stamp events from the session properties, which the server
 * refreshes on every join. On shutdown the runner is destroyed, the menus come back and a new
 * runner joins the lobby.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;
using Fusion.Sockets;
using Newtonsoft.Json;
using OverThrust.Network.Managers;
using OverThrust.Network.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace OverThrust.Network.Managers{
public class NetworkManager : MonoBehaviour, INetworkRunnerCallbacks
{
     /// <summary>
     /// Latest sessions reported by the lobby; UpdateRoomList draws one entry per session.
     /// </summary>
     List<SessionInfo> _roomList = new List<SessionInfo>();
     public const byte NOTIFICATION_EVENT_CODE = 1;
     
     [SerializeField] private GameObject menu;
     [SerializeField] private GameObject startMenu;
     [SerializeField] private GameObject roomSelect; 
     [SerializeField] private GameObject startSpecialWeapon;
     [SerializeField] private TMP_InputField playerNameInputField; 
     [SerializeField] private TMP_InputField roomNameInputField; 
     [SerializeField] private GameObject createRoomBtn;
     [SerializeField] private NetworkGameController gameController;
     [SerializeField] private NetworkMainMenuManager mainMenu;
     [SerializeField] private NetworkLevelManager levelManager;
     [SerializeField] private Image blackScreen;
     [SerializeField] private GameObject roomPrefab;
     [SerializeField] private Transform roomListTransform;
     [SerializeField] public AudioListener audioListener;
     private NetworkRunner runner;
     
     // Start is called before the first frame update
     void Start()
     {
          // Replaces the inspector reference with the AudioListener on this GameObject, which
          // NetworkMainMenuManager.ExitRoom re-enables.
          audioListener = GetComponent<AudioListener>();
          StartRunner();
     }

     /// <summary>
     /// A shut down runner is not reused, so each session gets a fresh one, which waits in the
     /// lobby so OnSessionListUpdated fills the room list.
     /// </summary>
     private void StartRunner()
     {
          runner = gameObject.AddComponent<NetworkRunner>();
          // ProvideInput lets this runner send input for the local player.
          runner.ProvideInput = true;
          runner.AddCallbacks(this);
          // The join is not awaited; the room list fills in later through OnSessionListUpdated.
          _ = runner.JoinSessionLobby(SessionLobby.ClientServer);
     }
     
    public async void CreateRoom()
    {   
        // An empty room name stops here with a warning and returns focus to the create button.
        if (string.IsNullOrEmpty(roomNameInputField.text))
        {
            var notification = new Notification("Set room name first!", Notification.NotificationLevel.Warning);
            Utils.SendNotification(notification);
            
            EventSystem.current.SetSelectedGameObject(createRoomBtn);
            return;
        }
        
        Debug.Log("Starting to create room...");
        // StartNewRoom hides the menus before its await, and they are hidden again here once the
        // host start completes.
        await StartNewRoom(roomNameInputField.text);
        
        roomSelect.SetActive(false);
        startMenu.SetActive(false); 
        menu.SetActive(false);
        
        Debug.Log("Room created successfully.");
    }

    public async void JoinRoom(string roomName)
    {
        var args = new StartGameArgs
        {
            GameMode = GameMode.Client,
            SessionName = roomName
        };

        // The menus are hidden before the await, so they stay hidden while the client connects.
        roomSelect.SetActive(false);
        startMenu.SetActive(false); 
        menu.SetActive(false);
        await runner.StartGame(args);
    }

    public async void JoinRandomRoom() {
        var args = new StartGameArgs
        {
            GameMode = GameMode.Client,
            SessionName = ""
        };

        roomSelect.SetActive(false);
        startMenu.SetActive(false); 
        menu.SetActive(false);
        await runner.StartGame(args);
    }

    /// <summary>
    /// Starts this runner as host of a session with the given name, after announcing the join.
    /// </summary>
    public async Task StartNewRoom(string roomName)
    {
        var args = new StartGameArgs
        {
            GameMode = GameMode.Host,
            SessionName = roomName 
        };

        var notification = new Notification($"Joining: {roomName}", Notification.NotificationLevel.Notification);
        
        Utils.SendNotification(notification);

        roomSelect.SetActive(false);
        startMenu.SetActive(false); 
        menu.SetActive(false); 
        await runner.StartGame(args);
    }
    
    public void OnPlayerJoined(NetworkRunner runner, PlayerRef player)
    {
        // The server republishes stamp events into the session properties on each join, so a late
        // joiner can read them in DeserializeChunks.
        if (runner.IsServer)
        {
            levelManager.UpdateRoomPropertiesWithStampEvents();
        }

        // Other players' joins reach this callback too, but only the local player's own join
        // triggers the spawn.
        if (player == runner.LocalPlayer)
        {
            PlayerJoined();
        }
    }
    
    public void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
    {
    }
    
    public void OnConnectedToServer(NetworkRunner runner)
    {
        Debug.Log("Connected to Photon Fusion Server");
        
        var notification = new Notification("Connected to Photon Fusion Server", Notification.NotificationLevel.Notification);
        
        Utils.SendNotification(notification);
        
        UpdateRoomList();
    }

    public void OnDisconnectedFromServer(NetworkRunner runner)
    {
        // OnShutdown also calls this, so both leaving a room and losing the connection reset the
        // level and show the lobby menus over a black screen.
        levelManager.ResetRoom();
        
        // Re-enable UI
        startMenu.SetActive(true);
        menu.SetActive(true);
        roomSelect.SetActive(true);
        blackScreen.color = Color.black;

        UpdateRoomList();
    }
    
    public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList)
    {
        _roomList = sessionList;
        
        UpdateRoomList();
    }

    public void OnInput(NetworkRunner runner, NetworkInput input){}

    public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input){}
 
    /// <summary>
    /// Leaving the room brings the menu back as a lost connection does, with a new runner in the
    /// lobby.
    /// </summary>
    public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason)
    {
        // Removes the stopped runner component before StartRunner adds the next one to the same
        // GameObject.
        Destroy(runner);
        OnDisconnectedFromServer(runner);
        StartRunner();
    }

    public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token){}

    public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason){}

    public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message){}

    public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data){}

    /// <summary>
    /// Reads the notification Utils.SendNotificationToAll sends, casting the level back to the
    /// enum.
    /// </summary>
    public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, System.ArraySegment<byte> data)
    {
        var message = JsonConvert.DeserializeObject<Utils.NotificationMessage>(System.Text.Encoding.UTF8.GetString(data));
        Utils.SendNotification(new Notification(message.Message, (Notification.NotificationLevel)message.Level));
    }

    public void OnSceneLoadDone(NetworkRunner runner){}

    public void OnSceneLoadStart(NetworkRunner runner){}
    
    public void PlayerJoined()
    {
        Debug.Log("Joined a room");
        
        if (string.IsNullOrEmpty(playerNameInputField.text)) 
        {
            // Random.Range with ints excludes the upper bound, so the generated name runs from
            // Player1 to Player9998.
            playerNameInputField.text = "Player" + Random.Range(1, 9999);
        }
        
        if (gameController != null)
        {
            StartCoroutine(gameController.SpawnPlayer(playerNameInputField.text));
        }
        else
        {
            Debug.LogError("GameController reference is not set in NetworkManager."); 
        }
        
        // This coroutine runs alongside the spawn coroutine, not after it.
        StartCoroutine(DeserializeChunks());
        
        startMenu.SetActive(false);
        menu.SetActive(false);
        roomSelect.SetActive(false);
    }

    public void UpdateRoomList()
    {
        // Clears the old entries first. Each new entry only shows a session name, and no click
        // handling is set up here.
        foreach (Transform child in roomListTransform)
        {
            Destroy(child.gameObject);
        }
        
        foreach (SessionInfo session in _roomList)
        {
            var roomObj = Instantiate(roomPrefab, roomListTransform);
            var roomLabel = roomObj.GetComponentInChildren<TMP_Text>();
            roomLabel.text = session.Name; 
        }
    }
    
    /// <summary>
    /// Waits one second before reading the session properties. It then appends every chunk whose
    /// key starts with StampEvents_Chunk_ to levelManager.stampEvents, in the order the keys
    /// enumerate, without sorting or clearing. Empty chunks are skipped.
    /// </summary>
    private IEnumerator DeserializeChunks()
    {
        yield return new WaitForSeconds(1);
        
        // Reads from the first NetworkRunner found in the scene, not from the runner field.
        var sessionProperties = FindFirstObjectByType<NetworkRunner>().SessionInfo.Properties;
        
        foreach (var key in sessionProperties.Keys)
        {
            if (key.ToString().StartsWith("StampEvents_Chunk_"))
            {
                var chunkData = sessionProperties[key].ToString();
                
                if (!string.IsNullOrEmpty(chunkData))
                {
                    var chunkEvents = Utils.DeserializeStampEvents(chunkData);
                    levelManager.stampEvents.AddRange(chunkEvents);
                }
            }
        }
    }
}
}
