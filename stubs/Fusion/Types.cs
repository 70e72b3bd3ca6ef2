// Stand-in for the networking SDK's plain types (player refs, sessions, start args, attributes, callbacks), one process for all peers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fusion.Sockets;
using UnityEngine;

namespace Fusion
{
    public enum GameMode { Host, Client }
    public enum SessionLobby { ClientServer }
    public enum ShutdownReason { Ok, GameNotFound, GameIdAlreadyExists, GameClosed }
    public enum RpcSources { All, InputAuthority, StateAuthority }
    public enum RpcTargets { All }

    public readonly struct PlayerRef : IEquatable<PlayerRef>
    {
        public int PlayerId { get; }
        internal PlayerRef(int id) { PlayerId = id; }
        public bool Equals(PlayerRef other) => PlayerId == other.PlayerId;
        public override bool Equals(object obj) => obj is PlayerRef p && Equals(p);
        public override int GetHashCode() => PlayerId;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a.PlayerId == b.PlayerId;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.PlayerId != b.PlayerId;
        public override string ToString() => $"[Player:{PlayerId}]";
    }

    public class SessionProperty
    {
        readonly string value;
        SessionProperty(string v) { value = v; }
        public static implicit operator SessionProperty(string v) => new SessionProperty(v);
        public override string ToString() => value;
    }

    // One open session of the process; the host is Runners[0].
    public class SessionInfo
    {
        readonly Dictionary<string, SessionProperty> properties = new Dictionary<string, SessionProperty>();
        internal readonly List<NetworkRunner> Runners = new List<NetworkRunner>();
        internal readonly List<NetworkObject> Objects = new List<NetworkObject>();
        internal readonly Dictionary<PlayerRef, NetworkObject> PlayerObjects = new Dictionary<PlayerRef, NetworkObject>();
        internal int LastPlayerId;
        internal SessionInfo(string name) { Name = name; }
        public string Name { get; }
        public IReadOnlyDictionary<string, SessionProperty> Properties => properties;

        public void UpdateCustomProperties(Dictionary<string, SessionProperty> changed)
        {
            foreach (var pair in changed) properties[pair.Key] = pair.Value;
            NetworkRunner.SessionListChanged();
        }
    }

    public class StartGameArgs
    {
        public GameMode GameMode { get; set; }
        public string SessionName { get; set; }
    }

    public class StartGameResult
    {
        internal StartGameResult(ShutdownReason reason) { ShutdownReason = reason; }
        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason { get; }
    }

    [AttributeUsage(AttributeTargets.Property)] public class NetworkedAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)] public class EditableAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DrawIfAttribute : Attribute
    {
        public DrawIfAttribute(string member, bool value) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(RpcSources sources, RpcTargets targets) { }
    }

    public struct NetworkInput { }
    public struct SimulationMessagePtr { }
    public static class NetworkRunnerCallbackArgs
    {
        public class ConnectRequest { }
    }

    public interface INetworkRunnerCallbacks
    {
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
    }

    static class FusionReset
    {
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Init() => EngineHost.Resetting += NetworkRunner.ClearSessions;
    }
}

namespace Fusion.Sockets
{
    public struct NetAddress { }
    public enum NetConnectFailedReason { }
}
