/*
 * Integration tests for the multiplayer game, driven through text commands passed to Run,
 * simulated key presses and timed waits rather than through direct calls into game code. Most
 * tests first call Net to reach the NetworkPlay scene, then Host to create a named room as Alice
 * and wait out the countdown. A scripted peer, driven by "peer host", "peer join" and "peer blast"
 * commands, plays the other machine. The Runner property reads the last NetworkRunner on the
 * NetworkManager object, so assertions follow the current session even after a room is left and
 * another started. Inbox records what the peer's runner receives, so the match test can check that
 * notifications reach other machines.
 */
using System.Collections.Generic;
using System.Linq;
using Destructible2D;
using Fusion;
using OverThrust.Global.Utilities;
using OverThrust.Network.Managers;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using OverThrust.Network.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Network menus, rooms, match, terrain sync, healing zone, notifications, prefab pool.</summary>
    public class NetworkTests : GameTest
    {
        // The NetworkManager's live runner (after a shutdown the old one waits for its deferred Destroy).
        private static NetworkRunner Runner => Find("NetworkManager").GetComponents<NetworkRunner>().Last();

        /// <summary>
        /// Returns at once when NetworkPlay is already the active scene, so tests and Host can call
        /// it repeatedly; otherwise it clicks StartMultiplayer and gives the switch a tenth of a
        /// second.
        /// </summary>
        private static void Net()
        {
            if (SceneManager.GetActiveScene().name == "NetworkPlay") return;
            Run("click StartMultiplayer");
            Wait(0.1f);
        }

        /// <summary>Creates a room from the start menu and waits out the countdown; returns the local ship.</summary>
        private static GameObject Host(string room)
        {
            // Net does nothing when already in NetworkPlay, so Host also works straight after
            // ExitRoom, which brings the menu back in the same scene.
            Net();
            Run("type PlayerName Alice");
            Run("type RoomName " + room);
            Run("click CreateRoom");
            // The 7.5 seconds cover the room countdown; GetPlayerObject on the next line needs the
            // local ship to have spawned by then.
            Wait(7.5f);
            // Reading through Runner means the ship comes from the current session, not from a
            // stopped runner still waiting to be destroyed.
            return Runner.GetPlayerObject(Runner.LocalPlayer).gameObject;
        }

        /// <summary>Stands for the peer machine's game: keeps the messages its runner receives.</summary>
        private class Inbox : INetworkRunnerCallbacks
        {
            /// <summary>
            /// Filled in arrival order; the match test reads index 1 as the second message
            /// received, so that order matters.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// Decodes each reliable payload as UTF-8 text; every other callback has an empty body
            /// because only received messages are checked.
            /// </summary>
            public void OnReliableDataReceived(NetworkRunner r, PlayerRef p, System.ArraySegment<byte> d) => Messages.Add(System.Text.Encoding.UTF8.GetString(d));
            public void OnPlayerJoined(NetworkRunner r, PlayerRef p) { }
            public void OnPlayerLeft(NetworkRunner r, PlayerRef p) { }
            public void OnConnectedToServer(NetworkRunner r) { }
            public void OnDisconnectedFromServer(NetworkRunner r) { }
            public void OnSessionListUpdated(NetworkRunner r, List<SessionInfo> l) { }
            public void OnInput(NetworkRunner r, NetworkInput i) { }
            public void OnInputMissing(NetworkRunner r, PlayerRef p, NetworkInput i) { }
            public void OnShutdown(NetworkRunner r, ShutdownReason s) { }
            public void OnConnectRequest(NetworkRunner r, NetworkRunnerCallbackArgs.ConnectRequest q, byte[] t) { }
            public void OnConnectFailed(NetworkRunner r, Fusion.Sockets.NetAddress a, Fusion.Sockets.NetConnectFailedReason f) { }
            public void OnUserSimulationMessage(NetworkRunner r, SimulationMessagePtr m) { }
            public void OnCustomAuthenticationResponse(NetworkRunner r, Dictionary<string, object> d) { }
            public void OnSceneLoadDone(NetworkRunner r) { }
            public void OnSceneLoadStart(NetworkRunner r) { }
        }

        /// <summary>
        /// Escape first opens the pause panel, where ExitRoom is clicked; callers then expect a
        /// stopped runner and the start menu shown again.
        /// </summary>
        private static void ExitRoom()
        {
            Press(Key.Escape);
            Run("click ExitRoom");
            Wait(0.1f);
        }

        [Fact]
        public void ShipSelectRanksStatsPauseTogglesExitRoomAndMainMenu()
        {
            Net();
            Assert.Equal("Scout", Text("ShipTitle"));
            Assert.Equal("MachineGun", Text("NetTurret"));
            // Scout against Brawler: faster, lighter (inverse: rank 1), less health, quicker and more accurate guns (inverse: rank 2).
            float[] scout = { 2, 2, 1, 2, 1, 2, 1, 2, 2 };
            // Ranks run from 1 to 2, as the maxValue check below requires; each Brawler rank is
            // the Scout rank flipped, 3 minus the value, so speed 2 becomes 1 and weight 1 becomes
            // 2.
            float[] brawler = { 1, 1, 2, 1, 2, 1, 2, 1, 1 };
            string[] stats = { "speed", "acceleration", "weight", "agility", "health", "damage", "ammo", "firerate", "accuracy" };
            // Slider names are "Net" plus the stat, for example Netspeed; the two sequences are
            // compared element by element in stat order.
            Assert.Equal(scout, stats.Select(s => Find<Slider>("Net" + s).value));
            Assert.All(stats, s => Assert.Equal(2f, Find<Slider>("Net" + s).maxValue));
            var buttons = Find("NetShipButtons").transform;
            // Invoking onClick on the second child selects Brawler without a pointer; the checks
            // below expect the chosen button green and the other white.
            buttons.GetChild(1).GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Brawler", Text("ShipTitle"));
            Assert.Equal("Shotgun", Text("NetTurret"));
            Assert.Equal(brawler, stats.Select(s => Find<Slider>("Net" + s).value));
            Assert.Equal(Color.green, buttons.GetChild(1).GetComponent<Image>().color);
            Assert.Equal(Color.white, buttons.GetChild(0).GetComponent<Image>().color);
            Assert.Equal("Brawler", Find<NetworkMainMenuManager>("NetworkMainMenuManager").selectedPlayer.name);

            // Pause toggles; not while the audio settings are open.
            Press(Key.Escape);
            Assert.True(Find("NetPausePanel").activeSelf);
            // Opening the pause panel must also move keyboard focus onto NetResume.
            Assert.Same(Find("NetResume"), EventSystem.current.currentSelectedGameObject);
            Press(Key.Escape);
            Assert.False(Find("NetPausePanel").activeSelf);
            // While the audio panel is open Escape must not open the pause panel; the audio panel
            // is hidden by hand afterwards so later Escape presses behave normally.
            Run("click NetAudio");
            Press(Key.Escape);
            Assert.False(Find("NetPausePanel").activeSelf);
            Find("AudioPanel").SetActive(false);

            // In a room with a cut level: Exit Room leaves, closes the pause menu, rebuilds the level and brings the menu back.
            var ship = Host("Exit");
            Assert.Equal("Brawler(Clone)", ship.name);
            var level = Find<D2dDestructibleSprite>("Level");
            // The intact solid count is kept so later checks can show the cut happened and was
            // then undone.
            int solid = level.SolidCount;
            Run("peer join Exit");
            // Cuts the ground at x 0, y -25; the short wait lets the cut reach the local level.
            Run("peer blast 0 -25");
            Wait(0.1f);
            Assert.True(level.SolidCount < solid);
            ExitRoom();
            Assert.False(Find("NetPausePanel").activeSelf);
            Assert.True(Find("Menu").activeSelf);
            Assert.True(Find("StartMenu").activeSelf && Find("RoomSelect").activeSelf);
            Assert.Equal(Color.black, Find<Image>("NetBlackScreen").color);
            // Leaving restores exactly the original solid count and empties stampEvents, so the
            // next room starts from an intact map.
            Assert.Equal(solid, level.SolidCount);
            Assert.Empty(Find<NetworkLevelManager>("NetworkLevelManager").stampEvents);
            Assert.False(Runner.IsRunning);
            // Run returns the command's output text; once the host's runner stops, the room no
            // longer exists for the peer to find.
            Assert.Equal("peer: GameNotFound", Run("peer join Exit"));

            // Main Menu from inside the next room leaves it first; multiplayer starts again after.
            Host("Back");
            Press(Key.Escape);
            Run("click NetMainMenu");
            Wait(0.1f);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            // The new room spawns Scout again, so returning through the main menu does not keep
            // the earlier Brawler choice.
            Assert.Equal("Scout(Clone)", Host("Again").name);
        }

        [Fact]
        public void RoomsWarnOnEmptyNameListJoinAndJoinRandom()
        {
            Net();
            // No room name was typed, so creating must fail with a yellow warning, keep focus on
            // CreateRoom and leave the runner stopped.
            Run("click CreateRoom");
            Assert.Equal("Set room name first!", Text("NotificationText"));
            Assert.Equal(Color.yellow, Find<TMP_Text>("NotificationText").color);
            Assert.Same(Find("CreateRoom"), EventSystem.current.currentSelectedGameObject);
            Assert.True(Find("Menu").activeSelf);
            Assert.False(Runner.IsRunning);

            // The peer hosts as Player:1, so the local client joining after it is expected as
            // player 2.
            Assert.Equal("peer is [Player:1] in Alpha", Run("peer host Alpha"));
            Wait(0.1f);
            var list = Find("RoomList").transform;
            // Exactly one entry, the peer's room, appears in the list.
            Assert.Equal(1, list.childCount);
            Assert.Equal("Alpha", list.GetChild(0).GetComponentInChildren<TMP_Text>().text);

            list.GetChild(0).GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Alpha", Runner.SessionInfo.Name);
            Assert.Equal(2, Runner.LocalPlayer.PlayerId);
            Assert.False(Find("Menu").activeSelf);

            // Waits out the countdown so ExitRoom acts inside a running match.
            Wait(7f);
            ExitRoom();
            Assert.True(Find("Menu").activeSelf);
            Run("click JoinRandomRoom");
            Assert.True(Runner.IsClient);
            Assert.Equal("Alpha", Runner.SessionInfo.Name);
            // Rejoining gets a fresh id, 3, rather than 2 again; ActivePlayers counting 2 shows
            // the earlier client has left.
            Assert.Equal(3, Runner.LocalPlayer.PlayerId);
            Assert.Equal(2, Runner.ActivePlayers.Count());
        }

        [Fact]
        public void MatchSpawnsScoresAnnouncesRespawnsAndShowsScoreboard()
        {
            var ship = Host("Arena");
            var controller = Find<NetworkGameController>("NetworkGameController");
            Assert.Equal("Scout(Clone)", ship.name);
            Assert.Equal("Alice", ship.GetComponent<PlayerData>().PlayerName);
            Assert.Equal("Alice", ship.GetComponent<NetworkPlayerLogic>().playerNameText.text);
            Assert.Equal("peer is [Player:2] in Arena", Run("peer join Arena"));
            var peer = Find("Peer");
            var inbox = new Inbox();
            // Registers the recorder on the peer's runner so messages sent from the local game can
            // be counted there.
            Find<NetworkRunner>("PeerRunner").AddCallbacks(inbox);

            // The scoreboard lists every player while Score is held.
            EngineHost.PressKey(Key.Tab);
            // Tab stays held between PressKey and ReleaseKey, which keeps the scoreboard open
            // while the rows are read.
            Wait(0.1f);
            Assert.True(Find("ScoreboardPanel").activeSelf);
            var rows = Find("ScoreboardHolder").GetComponentsInChildren<Scoreboard>();
            // Rows are sorted before comparing because the scoreboard's own order is not asserted.
            Assert.Equal(new[] { "Alice 0", "Peer 0" }, rows.Select(r => r.playerName.text + " " + r.score.text).OrderBy(s => s));
            EngineHost.ReleaseKey(Key.Tab);
            Wait(0.1f);
            Assert.False(Find("ScoreboardPanel").activeSelf);

            // A missile fired into the air, in the outer part of the peer's blast, goes off once as the blast reaches it.
            Press(Key.F);
            Wait(2f);
            var missile = Find("NetMissile(Clone)");
            // The blast is centred 3.5 units to the right of the missile at its height, placing
            // the missile in the blast's outer part rather than at its centre.
            Run($"peer blast {missile.transform.position.x + 3.5f} {missile.transform.position.y}");
            Wait(0.5f);
            // Unity's overloaded equality reports a destroyed object as null, which is how the
            // missile's removal is detected.
            Assert.True(missile == null);

            // The peer's blasts kill the local ship: the peer scores, everyone is told, the ship respawns with its special weapon.
            var weapons = ship.GetComponent<NetworkWeaponsLogic>();
            var mine = Find("NetMine");
            // Swapping the prefab before the kill lets the respawn check below show the new ship
            // keeps the special weapon.
            weapons.specialWeaponPrefab = mine;
            var health = ship.GetComponent<NetworkPlayerHealthLogic>();
            // Up to three blasts, each re-aimed at the ship's current position since it may have
            // moved; the loop stops as soon as the ship dies.
            for (int i = 0; i < 3 && health.isAlive; i++)
            {
                Vector3 p = ship.transform.position;
                Run($"peer blast {p.x} {p.y}");
            }
            Assert.False(health.isAlive);
            Assert.Equal(1, peer.GetComponent<PlayerData>().GetScore());
            Assert.Equal(0, ship.GetComponent<PlayerData>().GetScore());
            // The kill notice names both players and uses the orange KillCam colour (1, 0.5, 0),
            // the same colour the notification test expects.
            string news = Text("NotificationText");
            Assert.Contains("Alice", news);
            Assert.Contains("Peer", news);
            Assert.Equal(new Color(1f, 0.5f, 0f), Find<TMP_Text>("NotificationText").color);
            // The peer must have received exactly one message, and it must contain the text shown
            // locally.
            Assert.Contains(news, Assert.Single(inbox.Messages));
            Wait(7f);
            // After 7 seconds the old ship is destroyed and a fresh one is registered as the local
            // player object.
            Assert.True(ship == null);
            var again = Runner.GetPlayerObject(Runner.LocalPlayer).gameObject;
            Assert.Same(mine, again.GetComponent<NetworkWeaponsLogic>().specialWeaponPrefab);
            Assert.Equal("Alice", again.GetComponent<PlayerData>().PlayerName);
            Assert.Equal("Alice", again.GetComponent<NetworkPlayerLogic>().playerNameText.text);
            var newHealth = again.GetComponent<NetworkPlayerHealthLogic>();
            Assert.True(newHealth.isAlive);
            Assert.Equal(newHealth.maxHealth, newHealth.health);

            // A self-kill costs the victim a point and is announced as one.
            newHealth.RPC_TakeDamageWithShooter(1000, Runner.LocalPlayer.PlayerId);
            Assert.Equal(-1, again.GetComponent<PlayerData>().GetScore());
            Assert.Equal(1, peer.GetComponent<PlayerData>().GetScore());
            Assert.Contains("Alice", Text("NotificationText"));
            Assert.DoesNotContain("Peer", Text("NotificationText"));
            // Index 1 is the second message the peer received, after the first kill notice.
            Assert.Contains(Text("NotificationText"), inbox.Messages[1]);
            // The respawned ship keeps the score.
            Wait(7f);
            // The score is read from the newly fetched player object, so it must survive the
            // respawn.
            Assert.Equal(-1, Runner.GetPlayerObject(Runner.LocalPlayer).GetComponent<PlayerData>().GetScore());
        }

        [Fact]
        public void KeysDriveOnlyTheLocalShipAndSpecialWeaponsHomeAndRunDry()
        {
            var ship = Host("Arms");
            Run("peer join Arms");
            var peer = Find("Peer");

            // Thrust lifts gravity off the local ship only; the peer's ship keeps its gravity and its flames stay out.
            Wait(0.1f);
            // W is held until Up; gravityScale 0 on the local ship and 1 on the peer show thrust
            // input reaches only the local player.
            Down(Key.W);
            Wait(0.1f);
            Assert.Equal(0f, ship.GetComponent<Rigidbody2D>().gravityScale);
            Assert.Equal(1f, peer.GetComponent<Rigidbody2D>().gravityScale);
            Assert.False(peer.GetComponentInChildren<ParticleSystem>().isPlaying);
            Up(Key.W);

            // With no activation delay a missile homes at once, and a mine may chase.
            Example.Game.Set(Find<NetworkMissileWeapon>("NetMissile"), "activationTimerStartValue", 0f);
            Press(Key.F);
            Wait(0.1f);
            // Member reads a private field by name; hasTarget true after only 0.1 seconds means
            // homing started at once.
            Assert.True(Member<bool>(Find<NetworkMissileWeapon>("NetMissile(Clone)"), "hasTarget"));
            var weapons = ship.GetComponent<NetworkWeaponsLogic>();
            weapons.specialWeaponPrefab = Find("NetMine");
            // InitializeWeapon is called after each prefab swap so the weapons logic takes up the
            // new weapon.
            weapons.InitializeWeapon();
            Example.Game.Set(Find<NetworkMineWeapon>("NetMine"), "activationTimer", 0f);
            Press(Key.F);
            // Checked straight after the press, with no wait.
            Assert.True(Member<bool>(Find<NetworkMineWeapon>("NetMine(Clone)"), "isFollowing"));

            // Holding the arc shield's secondary fire with too little ammo once the shield is let go throws nothing.
            weapons.specialWeaponPrefab = Find("NetArcShield");
            weapons.InitializeWeapon();
            Press(Key.F);
            // Ammo is set to 10 after the shield press; holding and releasing G has no assertion,
            // so the test only requires that it throws nothing.
            Example.Game.Set(weapons, "ammoCount", 10f);
            Down(Key.G);
            Wait(0.1f);
            Up(Key.G);
        }

        [Fact]
        public void TerrainCutsBecomeStampEventsPublishedInChunksAndReplayedByAJoiner()
        {
            float shipX = Host("Dig").transform.position.x;
            Run("peer join Dig");
            var levelManager = Find<NetworkLevelManager>("NetworkLevelManager");
            var level = Find<D2dDestructibleSprite>("Level");
            int solid = level.SolidCount;
            float peerX = Find("Peer").transform.position.x;
            // 51 cuts along the ground, clear of both ships.
            var xs = Enumerable.Range(0, 60).Select(i => -90f + i * 3f).Where(x => Mathf.Abs(x - peerX) > 6 && Mathf.Abs(x - shipX) > 6).Take(51).ToList();
            Assert.Equal(51, xs.Count);
            // Each blast at y -25 adds one stamp event, so the count must equal the number of
            // cuts.
            foreach (float x in xs) Run($"peer blast {x} -25");
            Wait(0.5f);
            int cut = solid - level.SolidCount;
            Assert.True(cut > 0);
            Assert.Equal(xs.Count, levelManager.stampEvents.Count);
            Assert.Equal(new Vector2(xs[0], -25), levelManager.stampEvents[0].Position);
            // Scale 8,8 is the stamp size recorded for a peer blast.
            Assert.Equal(new Vector2(8, 8), levelManager.stampEvents[0].Scale);

            // The next join makes the host publish the events in chunks of at most 50.
            Run("peer join Dig");
            // Properties with the StampEvents_Chunk_ prefix are decoded back into event lists;
            // their order is not asserted, so counts and positions are sorted before comparing.
            var chunks = Runner.SessionInfo.Properties.Where(p => p.Key.StartsWith("StampEvents_Chunk_"))
                .Select(p => Utils.DeserializeStampEvents(p.Value.ToString())).ToList();
            // The 51 events split as one chunk of 50 and one of 1.
            Assert.Equal(new[] { 50, 1 }, chunks.Select(c => c.Count).OrderByDescending(n => n));
            Assert.Equal(xs.OrderBy(x => x), chunks.SelectMany(c => c).Select(e => e.Position.x).OrderBy(x => x));
            // A full copy of the properties is kept to plant on another host below.
            var published = Runner.SessionInfo.Properties.ToDictionary(p => p.Key, p => p.Value);

            // Another machine's host holds those properties; the local player joins it and replays the cuts.
            ExitRoom();
            Assert.Equal(solid, level.SolidCount);
            Run("peer host Dug");
            // Picks the single runner acting as server, the peer's host, and copies the published
            // properties onto its session so a joiner sees the same chunks.
            Object.FindObjectsByType<NetworkRunner>(FindObjectsSortMode.None).Single(r => r.IsServer).SessionInfo.UpdateCustomProperties(published);
            Run("click JoinRandomRoom");
            Assert.Equal("Dug", Runner.SessionInfo.Name);
            // About a second after joining, the chunks are read into stampEvents; the level itself
            // is checked only after six more seconds.
            Wait(1.1f);
            Assert.Equal(xs.Count, levelManager.stampEvents.Count);
            Wait(6f);
            // The rebuilt level loses the same number of solid pixels as the original cuts did.
            Assert.Equal(solid - cut, level.SolidCount);
        }

        [Fact]
        public void NetworkHealingZoneHealsRechargesAndCyclesWeapons()
        {
            var ship = Host("Zone");
            var health = ship.GetComponent<NetworkPlayerHealthLogic>();
            var weapons = ship.GetComponent<NetworkWeaponsLogic>();
            // 40 damage credited to player 2 leaves room for healing to show.
            health.RPC_TakeDamageWithShooter(40, 2);
            Example.Game.Set(weapons, "ammoCount", 10f);
            // Both the body and the transform are set so they agree on the spot at 70, -23.5,
            // which the test treats as inside the healing zone.
            ship.GetComponent<Rigidbody2D>().position = new Vector2(70, -23.5f);
            ship.transform.position = new Vector3(70, -23.5f, 0);
            Wait(0.1f);
            Assert.True(Find("ZoneWeaponSelect").activeSelf);
            float h0 = health.health, a0 = Member<float>(weapons, "ammoCount");
            Wait(2f);
            // Over 2 seconds health rises by 10 and ammo by 0.5, that is 5 health and 0.25 ammo a
            // second; precision 0 and 1 allow for frame timing.
            Assert.Equal(h0 + 10f, health.health, 0);
            Assert.Equal(a0 + 0.5f, Member<float>(weapons, "ammoCount"), 1);

            // E and Q cycle the zone's weapons (missile, mine, cannon, arc shield, ball shield), wrapping around.
            Assert.Equal("NetMissile", weapons.specialWeaponPrefab.name);
            Press(Key.E);
            Assert.Equal("NetMine", weapons.specialWeaponPrefab.name);
            // From NetMine, the first Q steps back to NetMissile and the second wraps to
            // NetBallShield, the last of the five.
            Press(Key.Q);
            Press(Key.Q);
            Assert.Equal("NetBallShield", weapons.specialWeaponPrefab.name);
            var icons = Find("ZoneWeaponIcons").GetComponentsInChildren<Image>();
            // Only the fifth icon, the selected ball shield, is white; the others are red.
            Assert.Equal(new[] { Color.red, Color.red, Color.red, Color.red, Color.white }, icons.Select(i => i.color));
            // Selecting a weapon also copies that prefab's ammoConsumption onto the weapons logic.
            Assert.Equal(Find("NetBallShield").GetComponent<OverThrust.Network.Weapons.NetworkSpecialWeapon>().ammoConsumption, Member<float>(weapons, "ammoConsumption"));

            // Away from the zone: no more healing or weapon changes.
            ship.GetComponent<Rigidbody2D>().position = new Vector2(0, 10);
            ship.transform.position = new Vector3(0, 10, 0);
            Wait(0.1f);
            Assert.False(Find("ZoneWeaponSelect").activeSelf);
            // E outside the zone must leave the weapon unchanged.
            Press(Key.E);
            Assert.Equal("NetBallShield", weapons.specialWeaponPrefab.name);

            // Another player's ship is healed too, but gets no weapon HUD here.
            Run("peer join Zone");
            var peer = Find("Peer");
            var peerHealth = peer.GetComponent<NetworkPlayerHealthLogic>();
            float p0 = peerHealth.health;
            peer.GetComponent<Rigidbody2D>().position = new Vector2(70, -23.5f);
            peer.transform.position = new Vector3(70, -23.5f, 0);
            // One second in the zone raises the peer's health, while the weapon HUD stays hidden
            // because the local ship is outside.
            Wait(1f);
            Assert.True(peerHealth.health > p0);
            Assert.False(Find("ZoneWeaponSelect").activeSelf);
        }

        [Fact]
        public void NotificationsShowFadeAndColourByLevel()
        {
            Net();
            var text = Find<TMP_Text>("NotificationText");
            // The text component is disabled until a notification arrives.
            Assert.False(text.enabled);
            // Times below are counted from this send: alpha is full at 0.4 seconds, between 0.3
            // and 0.7 at 1.0 seconds, and the text is disabled by 1.6 seconds.
            Utils.SendNotification(new Notification("Careful", Notification.NotificationLevel.Error), 1f, 0.5f);
            Assert.True(text.enabled);
            Assert.Equal("Careful", text.text);
            Assert.Equal(Color.red, text.color);
            Wait(0.4f);
            Assert.Equal(1f, text.color.a);
            Wait(0.6f);
            Assert.InRange(text.color.a, 0.3f, 0.7f);
            Wait(0.6f);
            Assert.False(text.enabled);

            // A newer message replaces the shown one and restarts its time.
            Utils.SendNotification(new Notification("First"));
            // A notification sent without a level is white.
            Assert.Equal(Color.white, text.color);
            Wait(1.5f);
            // Sent 1.5 seconds into the first one; it is still shown 3 seconds later and gone
            // after 4.1, so its timing started at this send.
            Utils.SendNotification(new Notification("Second", Notification.NotificationLevel.KillCam));
            Assert.Equal("Second", text.text);
            Assert.Equal(new Color(1f, 0.5f, 0f), text.color);
            Wait(3f);
            Assert.True(text.enabled);
            Wait(1.1f);
            Assert.False(text.enabled);
        }

        [Fact]
        public void PrefabPoolReusesByNameCreatesOnMissAndReturnsNullForUnknown()
        {
            Net();
            var pool = PrefabPool.Instance;
            // The Spark queue is copied to an array so the test keeps hold of the two original
            // objects while the queue changes.
            var pooled = Member<Dictionary<string, Queue<GameObject>>>(pool, "pools")["Spark"].ToArray();
            // Runs a console call on PrefabPool and returns its printed result, which is "null"
            // when nothing is produced.
            string Pool(string args) => Run("call PrefabPool PrefabPool " + args);
            Assert.Equal(2, pooled.Length);
            // Arguments are the name, the position as x,y,z and the Euler rotation as x,y,z.
            Assert.Equal("Spark", Pool("Instantiate Spark 1,2,0 0,0,90"));
            Assert.Equal("Spark", Pool("Instantiate Spark 0,0,0 0,0,0"));
            Assert.True(pooled[0].activeSelf && pooled[1].activeSelf);
            Assert.Equal(new Vector3(1, 2, 0), pooled[0].transform.position);
            Assert.Equal(90, pooled[0].transform.rotation.eulerAngles.z, 3);
            // With both pooled Sparks in use, a third request creates a new object, found as the
            // only Spark outside the copied pair.
            Assert.Equal("Spark", Pool("Instantiate Spark 3,0,0 0,0,0"));
            var c = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == "Spark" && !pooled.Contains(g));
            Assert.Equal(new Vector3(3, 0, 0), c.transform.position);

            // Destroy takes the first active Spark by name, the first pooled one, and hands it out again.
            Pool("Destroy Spark");
            Assert.False(pooled[0].activeSelf);
            Pool("Instantiate Spark 5,5,0 0,0,0");
            Assert.True(pooled[0].activeSelf);
            Assert.Equal(new Vector3(5, 5, 0), pooled[0].transform.position);
            Assert.Equal("null", Pool("Instantiate Nothing 0,0,0 0,0,0"));
            var other = new GameObject("Other");
            // Destroy also deactivates an object the pool never handed out, yet Instantiate Other
            // still returns null.
            Pool("Destroy Other");
            Assert.False(other.activeSelf);
            Assert.Equal("null", Pool("Instantiate Other 0,0,0 0,0,0"));
        }
    }
}
