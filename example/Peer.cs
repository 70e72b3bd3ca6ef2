using System.Linq;
using Fusion;
using OverThrust.Network.Utilities;
using OverThrust.Network.Weapons;
using UnityEngine;

namespace Example
{
    public static partial class Game
    {
        private static NetworkObject peerShip;

        /// <summary>
        /// The peer's ship as this machine sees it: spawned through the program's own runner once
        /// that is in the peer's session, with the peer as its input authority.
        /// </summary>
        private static void SpawnPeerShip()
        {
            if (peer == null || peerShip != null || !peer.IsRunning) return;
            var local = Object.FindObjectsByType<NetworkRunner>(FindObjectsSortMode.None).FirstOrDefault(r => r != peer && r.IsRunning && r.SessionInfo == peer.SessionInfo);
            if (local == null) return;
            peerShip = local.Spawn(NetShips[0], Utils.GetRandomSpawnPosition(), Quaternion.identity, peer.LocalPlayer);
            peerShip.gameObject.name = "Peer";
            peerShip.GetComponent<PlayerData>().Initialize("Peer");
            peer.SetPlayerObject(peer.LocalPlayer, peerShip);
        }

        /// <summary>
        /// A second player's game, as another machine would run it: its own runner that hosts or
        /// joins a room and spawns its ship "Peer", blasts at a point in its name, or leaves.
        /// </summary>
        private static string Peer(string command, string[] a)
        {
            if (peer == null && command != "host" && command != "join") return "no peer: use peer host ROOM or peer join ROOM first";
            switch (command)
            {
                case "host":
                case "join":
                    peer = new GameObject("PeerRunner").AddComponent<NetworkRunner>();
                    var start = peer.StartGame(new StartGameArgs { GameMode = command == "host" ? GameMode.Host : GameMode.Client, SessionName = a.Length > 0 ? a[0] : "" }).Result;
                    if (!start.Ok) return "peer: " + start.ShutdownReason;
                    SpawnPeerShip();
                    return $"peer is {peer.LocalPlayer} in {peer.SessionInfo.Name}";
                case "blast":
                    var blast = peer.Spawn(NetExplosion, new Vector3(F(a[0]), F(a[1]), 0), Quaternion.identity, peer.LocalPlayer);
                    blast.gameObject.SetActive(true);
                    var explosion = blast.GetComponent<NetworkExplosion>();
                    explosion.shooterActorId = peer.LocalPlayer.PlayerId;
                    explosion.Explode(new ExplosionData(4, 150, 300));
                    return "";
                case "leave":
                    peer.Shutdown();
                    Object.Destroy(peer.gameObject);
                    peer = null;
                    peerShip = null;
                    return "";
                default:
                    throw new System.ArgumentException("peer host|join ROOM, peer blast X Y, peer leave");
            }
        }
    }
}
