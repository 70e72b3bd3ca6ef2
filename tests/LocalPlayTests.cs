using System.Linq;
using Destructible2D;
using OverThrust.Local.Managers;
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using OverThrust.Local.Weapons;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Issue 12 jobs 6-13 (local play) and the rules they rest on.</summary>
    public class LocalPlayTests : GameTest
    {
        private static readonly string[] Stats = { "speed", "acceleration", "weight", "agility", "health", "damage", "ammo", "firerate", "accuracy" };

        private static void Down(Key key)
        {
            EngineHost.PressKey(key);
            EngineHost.Frame();
        }

        private static void Up(Key key)
        {
            EngineHost.ReleaseKey(key);
            EngineHost.Frame();
        }

        private static void Press(Key key)
        {
            Down(key);
            Up(key);
        }

        private static string Text(string name) => Find<TMP_Text>(name).text;

        private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        private static void Pick(int player, int ship) =>
            Find($"ShipButtons{player}").transform.GetChild(ship).GetComponent<Button>().onClick.Invoke();

        /// <summary>The lobby of LocalPlay: one name per player, ship i for player i (index into the lobby's ships).</summary>
        private static void Lobby(string[] names, int[] ships = null)
        {
            Run("scene LocalPlay");
            Wait(0.1f);
            for (int i = 0; i < names.Length; i++)
            {
                if (i > 0) Run("click AddPlayer");
                Run($"type PlayerName{i + 1} {names[i]}");
                if (ships != null) Pick(i + 1, ships[i]);
            }
        }

        /// <summary>Starts a match from the lobby and returns the ships after the countdown.</summary>
        private static GameObject[] Match(string[] names, int[] ships = null)
        {
            Lobby(names, ships);
            Run("click StartGame");
            Wait(6.5f);
            return names.Select((n, i) => Find(n + i)).ToArray();
        }

        /// <summary>Puts a body at rest at (x, y) turned by angle degrees.</summary>
        private static void Place(GameObject go, float x, float y, float angle = 0)
        {
            go.transform.position = new Vector3(x, y, 0);
            go.transform.rotation = Quaternion.Euler(0, 0, angle);
            go.GetComponent<Rigidbody2D>().linearVelocity = Vector2.zero;
        }

        /// <summary>The body's turn about z in degrees, -180 to 180.</summary>
        private static float Z(GameObject go) => (go.transform.rotation.eulerAngles.z + 180) % 360 - 180;

        private static GameController Controller => Find<GameController>("GameController");

        // ---- job 6: local lobby ----

        [Fact]
        public void LobbyBoundsPlayersRanksShipsAndStartSpawnsEachPlayer()
        {
            Lobby(new[] { "Ann" });
            Run("click RemovePlayer");
            Assert.Equal("1", Text("PlayerCount"));
            for (int i = 0; i < 4; i++) Run("click AddPlayer");
            Assert.Equal("4", Text("PlayerCount"));
            Assert.Equal(4, Controller.activePlayerCount);
            Assert.True(Find("ShipPanel4").activeSelf);
            Run("click RemovePlayer");
            Assert.Equal("3", Text("PlayerCount"));
            Assert.False(Find("ShipPanel4").activeSelf);
            Assert.True(Find("ShipPanel3").activeSelf);

            // Player 1 keeps the first ship (Scout), player 2 picks the Brawler. Ranks run from 1
            // (worst) to 3 (best, the ship count); weight, fire rate and accuracy rank lower as better.
            Pick(2, 1);
            float[] Sliders(int p) => Stats.Select(s => Find<Slider>(s + p).value).ToArray();
            Assert.Equal(new float[] { 3, 3, 1, 3, 1, 2, 2, 3, 2 }, Sliders(1));
            Assert.Equal(new float[] { 1, 1, 3, 1, 3, 1, 3, 2, 1 }, Sliders(2));
            Assert.Equal(3, Find<Slider>("speed2").maxValue);
            Assert.Equal("MachineGun", Text("Turret1"));
            Assert.Equal("Shotgun", Text("Turret2"));
            Transform buttons = Find("ShipButtons2").transform;
            Assert.Equal(Color.green, buttons.GetChild(1).GetComponent<Image>().color);
            Assert.Equal(Color.white, buttons.GetChild(0).GetComponent<Image>().color);

            Run("type PlayerName2 Bob");
            Run("type PlayerName3 Cy");
            Run("click StartGame");
            Wait(3f);
            Assert.Empty(All<PlayerLogic>());
            Wait(3.5f);
            var ships = All<PlayerLogic>().OrderBy(p => p.playerIndex).ToArray();
            Assert.Equal(new[] { "Ann0", "Bob1", "Cy2" }, ships.Select(s => s.name));
            Assert.Equal(new[] { "Scout", "Brawler", "Scout" }, ships.Select(s => s.shipName));
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, ships.Select(s => s.playerNameText.text));
            Assert.Equal(new[] { 0, 1, 2 }, ships.Select(s => s.GetComponent<WeaponsLogic>().shooterActorId));
        }

        // ---- job 7: local match ----

        [Fact]
        public void MatchCountsDownSplitsCamerasScoresRespawnsAndTheCheatSwapsShips()
        {
            Lobby(new[] { "Ann", "Bob" });
            Run("click StartGame");
            // The cheat code typed during the countdown makes every slot spawned after it a Weltaro.
            foreach (Key k in new[] { Key.W, Key.E, Key.L, Key.E, Key.H, Key.O }) Press(k);
            Wait(0.8f);
            Assert.True(Find("Countdown1").activeSelf);
            Assert.Equal("3", Text("Countdown2"));
            Assert.Empty(All<PlayerLogic>());
            Wait(5.5f);
            Assert.False(Find("Countdown1").activeSelf);
            GameObject ann = Find("Ann0"), bob = Find("Bob1");
            Assert.Equal("Weltaro", ann.GetComponent<PlayerLogic>().shipName);
            Assert.Equal("Weltaro", bob.GetComponent<PlayerLogic>().shipName);
            Assert.Equal(new Rect(0, 0, 0.5f, 1), Find<Camera>("Camera1").rect);
            Assert.Equal(new Rect(0.5f, 0, 0.5f, 1), Find<Camera>("Camera2").rect);
            Assert.Same(bob.transform, Find<CinemachineCamera>("VirtualCamera2").Follow);

            // A kill scores for the shooter; a self-kill and a crash each cost the dead player one.
            bob.GetComponent<PlayerHealthLogic>().TakeDamageWithShooter(1000, 0);
            Assert.Equal("1", Text("Score1"));
            Assert.Equal("0", Text("Score2"));
            ann.GetComponent<PlayerHealthLogic>().TakeDamageWithShooter(1000, 0);
            Assert.Equal("0", Text("Score1"));
            Wait(0.1f);
            Assert.True(ann == null && bob == null);
            Assert.Null(Find<CinemachineCamera>("VirtualCamera2").Follow);
            Wait(6.5f);
            GameObject bob2 = Find("Bob1");
            Assert.Equal("Weltaro", bob2.GetComponent<PlayerLogic>().shipName);
            Assert.Same(bob2.transform, Find<CinemachineCamera>("VirtualCamera2").Follow);
            bob2.GetComponent<PlayerHealthLogic>().TakeDamage(1000);
            Assert.Equal("-1", Text("Score2"));

            var gc = Controller;
            var cams = Member<Camera[]>(gc, "cameras");
            gc.activePlayerCount = 3;
            gc.UpdateCameraRects();
            Assert.Equal(new[] { new Rect(0, 0.5f, 0.5f, 0.5f), new Rect(0.5f, 0.5f, 0.5f, 0.5f), new Rect(0, 0, 0.5f, 0.5f), new Rect(0, 0, 1, 1) },
                cams.Select(c => c.rect));
            gc.activePlayerCount = 4;
            gc.UpdateCameraRects();
            Assert.Equal(new Rect(0.5f, 0, 0.5f, 0.5f), cams[3].rect);
            gc.activePlayerCount = 1;
            gc.UpdateCameraRects();
            Assert.All(cams, c => Assert.Equal(new Rect(0, 0, 1, 1), c.rect));
        }

        // ---- job 8: ship flight ----

        [Fact]
        public void ShipsFlyOnTheirOwnKeysUnderTheSpeedCapsAndWeightScalesKnockback()
        {
            var ships = Match(new[] { "Ann", "Bob" }, new[] { 0, 1 });
            GameObject ann = ships[0], bob = ships[1];
            MovementLogic a = ann.GetComponent<MovementLogic>(), b = bob.GetComponent<MovementLogic>();
            Place(ann, -40, 0);
            Place(bob, 40, 30);
            Down(Key.W);
            Down(Key.D);
            Assert.Equal(a.acceleration, a.thrust);
            Assert.Equal(0, ann.GetComponent<Rigidbody2D>().gravityScale);
            Assert.Equal(-a.rotateSpeed, a.turn);
            Assert.Equal(0, b.thrust);
            Assert.Equal(0, b.turn);
            Up(Key.D);
            float z = Z(ann);
            Assert.True(z < 0, "turned clockwise");
            Wait(3f);
            // Past maxSpeed each step keeps 3/4 of the excess before the step's thrust is added, so
            // the speed settles 4 steps' thrust above it instead of growing to 54.
            float speed = ann.GetComponent<Rigidbody2D>().linearVelocity.magnitude;
            Assert.InRange(speed, a.maxSpeed, a.maxSpeed + 4 * a.acceleration * Time.fixedDeltaTime + 0.01f);
            Assert.Equal(z, Z(ann), 3);
            Up(Key.W);
            Assert.Equal(0, a.thrust);
            Assert.Equal(1, ann.GetComponent<Rigidbody2D>().gravityScale);

            // Thrusting downward while falling is hard-capped at maxSpeed * fallFactor (1.5), clamped
            // before the step adds its thrust.
            Place(ann, -40, 35, 180);
            Down(Key.W);
            Wait(2f);
            Assert.Equal(a.maxSpeed * 1.5f + a.acceleration * Time.fixedDeltaTime, ann.GetComponent<Rigidbody2D>().linearVelocity.magnitude, 2);
            Up(Key.W);

            Down(Key.UpArrow);
            Assert.Equal(b.acceleration, b.thrust);
            Assert.Equal(0, a.thrust);
            Up(Key.UpArrow);

            // Knockback force is multiplied by weightFactor: Scout 1.2, Brawler 0.8.
            Place(ann, -40, 20);
            Place(bob, 40, 20);
            a.ApplyExplosionForce(new Vector2(1, 0), 100);
            b.ApplyExplosionForce(new Vector2(1, 0), 100);
            EngineHost.RunFrames(2);
            Assert.Equal(100 * 1.2f * Time.fixedDeltaTime, ann.GetComponent<Rigidbody2D>().linearVelocity.x, 3);
            Assert.Equal(100 * 0.8f * Time.fixedDeltaTime, bob.GetComponent<Rigidbody2D>().linearVelocity.x, 3);
        }
    }
}
