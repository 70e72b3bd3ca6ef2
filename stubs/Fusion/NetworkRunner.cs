// Stand-in for the networking SDK's runner: every session lives in this one process; hosts and clients are runners sharing one world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion
{
    public class NetworkRunner : MonoBehaviour
    {
        static readonly List<SessionInfo> sessions = new List<SessionInfo>();
        static readonly List<NetworkRunner> inLobby = new List<NetworkRunner>();
        static readonly List<NetworkRunner> running = new List<NetworkRunner>();
        readonly List<INetworkRunnerCallbacks> callbacks = new List<INetworkRunnerCallbacks>();

        public bool ProvideInput { get; set; }
        public bool IsRunning { get; private set; }
        public bool IsServer => IsRunning && GameMode == GameMode.Host;
        public bool IsClient => IsRunning && GameMode == GameMode.Client;
        public GameMode GameMode { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }
        public SessionInfo SessionInfo { get; private set; }
        public IEnumerable<PlayerRef> ActivePlayers =>
            IsRunning ? SessionInfo.Runners.Select(r => r.LocalPlayer).ToList() : new List<PlayerRef>();

        // The runner that scene objects (with a NetworkObject, not spawned) belong to: the first running
        // runner that provides input (the local machine's), else the first running one.
        internal static NetworkRunner SceneRunner => running.Find(r => r.ProvideInput) ?? running.FirstOrDefault();

        internal static void ClearSessions()
        {
            sessions.Clear();
            inLobby.Clear();
            running.Clear();
        }

        internal static void SessionListChanged()
        {
            foreach (var r in inLobby.ToArray())
            {
                r.Raise(c => c.OnSessionListUpdated(r, new List<SessionInfo>(sessions)));
            }
        }

        public void AddCallbacks(INetworkRunnerCallbacks callback) => callbacks.Add(callback);

        public Task<StartGameResult> JoinSessionLobby(SessionLobby lobby)
        {
            if (!inLobby.Contains(this)) inLobby.Add(this);
            Raise(c => c.OnSessionListUpdated(this, new List<SessionInfo>(sessions)));
            return Task.FromResult(new StartGameResult(ShutdownReason.Ok));
        }

        // Host opens a session under SessionName; Client joins that one, or any when the name is empty.
        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            SessionInfo session = sessions.Find(s => string.IsNullOrEmpty(args.SessionName) || s.Name == args.SessionName);
            if (args.GameMode == GameMode.Host)
            {
                if (session != null && session.Name == args.SessionName)
                    return Task.FromResult(new StartGameResult(ShutdownReason.GameIdAlreadyExists));
                session = new SessionInfo(args.SessionName ?? "");
                sessions.Add(session);
            }
            else if (session == null)
            {
                return Task.FromResult(new StartGameResult(ShutdownReason.GameNotFound));
            }

            GameMode = args.GameMode;
            SessionInfo = session;
            LocalPlayer = new PlayerRef(++session.LastPlayerId);
            IsRunning = true;
            session.Runners.Add(this);
            running.Add(this);
            if (IsClient) Raise(c => c.OnConnectedToServer(this));
            foreach (var r in session.Runners.ToArray())
            {
                r.Raise(c => c.OnPlayerJoined(r, LocalPlayer));
            }
            SessionListChanged();
            return Task.FromResult(new StartGameResult(ShutdownReason.Ok));
        }

        // Leaves the session (a host closes it for everyone) and the lobby; the runner can start again.
        public Task Shutdown()
        {
            inLobby.Remove(this);
            Leave(ShutdownReason.Ok);
            return Task.CompletedTask;
        }

        void Leave(ShutdownReason reason)
        {
            if (!IsRunning) return;
            var session = SessionInfo;
            bool host = IsServer;
            IsRunning = false;
            running.Remove(this);
            session.Runners.Remove(this);
            session.PlayerObjects.Remove(LocalPlayer);
            foreach (var obj in session.Objects.ToArray())
            {
                if (obj != null && (host || obj.Runner == this || obj.InputAuthority == LocalPlayer)) Destroy(obj.gameObject);
            }
            if (host)
            {
                sessions.Remove(session);
                foreach (var r in session.Runners.ToArray())
                {
                    r.Raise(c => c.OnDisconnectedFromServer(r));
                    r.Leave(ShutdownReason.GameClosed);
                }
            }
            else if (sessions.Contains(session))
            {
                foreach (var r in session.Runners.ToArray())
                {
                    r.Raise(c => c.OnPlayerLeft(r, LocalPlayer));
                }
            }
            SessionInfo = null;
            Raise(c => c.OnShutdown(this, reason));
            SessionListChanged();
        }

        // Clones the prefab; a prefab under an inactive holder is cloned inactive so runner and input
        // authority are set before its Awake.
        public NetworkObject Spawn(GameObject prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null)
        {
            bool hold = prefab.activeSelf && !prefab.activeInHierarchy;
            if (hold) prefab.SetActive(false);
            GameObject clone = Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation);
            if (hold) prefab.SetActive(true);
            NetworkObject obj = clone.GetComponent<NetworkObject>();
            if (obj == null) obj = clone.AddComponent<NetworkObject>();
            obj.Spawned(this, inputAuthority ?? LocalPlayer);
            SessionInfo?.Objects.RemoveAll(o => o == null);
            SessionInfo?.Objects.Add(obj);
            if (hold) clone.SetActive(true);
            return obj;
        }

        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null)
            => Spawn(prefab.gameObject, position, rotation, inputAuthority);

        public void Despawn(NetworkObject obj)
        {
            if (obj != null) Destroy(obj.gameObject);
        }

        public NetworkObject GetPlayerObject(PlayerRef player)
        {
            NetworkObject obj = null;
            SessionInfo?.PlayerObjects.TryGetValue(player, out obj);
            return obj;
        }

        public void SetPlayerObject(PlayerRef player, NetworkObject obj)
        {
            if (SessionInfo != null) SessionInfo.PlayerObjects[player] = obj;
        }

        // Raises OnReliableDataReceived on that player's runner, with this runner's player as sender.
        public void SendReliableDataToPlayer(PlayerRef player, byte[] data)
        {
            var target = SessionInfo?.Runners.Find(r => r.LocalPlayer == player);
            if (target == null) return;
            var copy = new ArraySegment<byte>((byte[])data.Clone());
            target.Raise(c => c.OnReliableDataReceived(target, LocalPlayer, copy));
        }

        void OnDestroy()
        {
            Shutdown();
        }

        // A callback that throws is logged, as the SDK does, so the other callbacks still run; the host
        // collects it with the other script exceptions.
        void Raise(Action<INetworkRunnerCallbacks> call)
        {
            foreach (var c in callbacks.ToArray())
            {
                try { call(c); }
                catch (Exception e) { Debug.LogError(e); EngineHost.Exceptions.Add(e); }
            }
        }
    }
}
