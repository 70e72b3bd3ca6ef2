using System.Linq;
using Destructible2D;
using Example;
using OverThrust.Local.Managers;
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using OverThrust.Local.Weapons;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Local play (lobby, match, flight, weapons, damage, explosions, healing zone, pilot) and the rules they rest on.</summary>
    public class LocalPlayTests : GameTest
    {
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

        /// <summary>Puts a body at (x, y) turned by angle degrees, moving vertically at vy.</summary>
        private static void Place(GameObject go, float x, float y, float angle = 0, float vy = 0)
        {
            go.transform.position = new Vector3(x, y, 0);
            go.transform.rotation = Quaternion.Euler(0, 0, angle);
            go.GetComponent<Rigidbody2D>().linearVelocity = new Vector2(0, vy);
        }

        /// <summary>An explosion made from the scene's prefab the way the weapons make one.</summary>
        private static void Blast(float x, float y, int shooter, ExplosionData data)
        {
            var go = Object.Instantiate(Member<GameObject>(Controller, "explosionprefab"), new Vector3(x, y, 0), Quaternion.identity);
            go.SetActive(true);
            var e = go.GetComponent<Explosion>();
            e.shooterActorId = shooter;
            e.Explode(data);
        }

        /// <summary>The body's turn about z in degrees, -180 to 180.</summary>
        private static float Z(GameObject go) => (go.transform.rotation.eulerAngles.z + 180) % 360 - 180;

        /// <summary>Runs frames until the condition holds (at most 5 s).</summary>
        private static void Until(System.Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++) EngineHost.Frame();
            Assert.True(condition());
        }

        private static GameController Controller => Find<GameController>("GameController");

        // ---- local lobby ----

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
            float[] Sliders(int p) => Game.Stats.Select(s => Find<Slider>(s + p).value).ToArray();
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

        // ---- local match ----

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
            // Camera1 follows Ann's ship, and the background the main camera's move by its multiplier.
            var background = Find<OverThrust.Global.ParallaxBackground>("Background");
            Transform camera = Find("Camera1").transform;
            Vector3 from = background.transform.position, cameraFrom = camera.position;
            Down(Key.W);
            Wait(1f);
            Up(Key.W);
            Assert.Equal((ann.transform.position.x, ann.transform.position.y), (camera.position.x, camera.position.y));
            Assert.True(camera.position.y - cameraFrom.y > 5);
            Vector3 moved = background.transform.position - from - (camera.position - cameraFrom) * background.parallaxEffectMultiplier;
            Assert.True(moved.magnitude < 1e-3f);

            // A kill scores for the shooter; a self-kill and a crash each cost the dead player one.
            // Bob respawns with his own special weapon though Ann dies during his countdown.
            GameObject mine = Member<GameObject[]>(bob.GetComponent<WeaponsLogic>(), "weapons")[1];
            bob.GetComponent<WeaponsLogic>().specialWeaponPrefab = mine;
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
            Assert.Same(mine, bob2.GetComponent<WeaponsLogic>().specialWeaponPrefab);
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

        // ---- ship flight ----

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
            Wait(0.1f);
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

        // ---- ship weapons ----

        [Fact]
        public void MainGunsSpecialWeaponsAmmoAndTheWeaponWheel()
        {
            var ships = Match(new[] { "Ann", "Bob", "Cy" }, new[] { 0, 1, 2 });
            for (int i = 0; i < 3; i++) Place(ships[i], -60 + 50 * i, 30);
            WeaponsLogic scout = ships[0].GetComponent<WeaponsLogic>(), brawler = ships[1].GetComponent<WeaponsLogic>();

            // Scout: one round a volley, the two guns in turn, each within the 3 degree spread.
            Down(Key.Space);
            var first = All<Ammunation>().Single();
            Assert.Equal(scout.mainGunShootPoint[0].position, first.transform.position);
            Assert.Equal(1, Member<int>(scout, "currentShootPointIndex"));
            Assert.Equal(0, first.shooterActorId);
            Assert.Equal(scout.mainDamage, first.explosionData.MaxDamage);
            Wait(1f);
            Up(Key.Space);
            var rounds = All<Ammunation>();
            Assert.Equal(7, rounds.Length);
            Assert.All(rounds, r => Assert.InRange(Vector2.Angle(Vector2.up, r.transform.rotation * Vector3.up), 0, scout.accuracy + 0.01f));
            Assert.Contains(rounds, r => Vector2.Angle(Vector2.up, r.transform.rotation * Vector3.up) > 0.1f);

            // Brawler (hyper mode): all three guns at once; Sniper: twice the round speed.
            Down(Key.RightCtrl);
            Up(Key.RightCtrl);
            Assert.Equal(3, All<Ammunation>().Count(r => r.shooterActorId == 1));
            Place(ships[2], 40, 30);
            Down(Key.H);
            Up(Key.H);
            var sniper = All<Ammunation>().Single(r => r.shooterActorId == 2);
            Assert.Equal(50, sniper.speed);
            Assert.InRange(sniper.ammoSpeed.magnitude, 49, 50.5f);

            // Brawler's special weapons (100 ammo), through the wheel the healing zone opens.
            Wait(2f);
            Press(Key.RightShift);
            var missile = All<MissileWeapon>().Single();
            Assert.Equal(1, missile.shooterActorId);
            Assert.Equal(80, brawler.ammoCount);
            var meter = Member<Image>(brawler, "weaponMeter");
            Assert.Equal(0.8f, meter.fillAmount);
            Assert.Equal(Color.Lerp(Color.green, Color.blue, 0.6f), meter.color);
            brawler.ActivateWeaponSelection();
            Assert.True(brawler.weaponSelectHud.activeSelf);
            Assert.Equal(5, brawler.weaponSelections.childCount);
            Press(Key.PageUp);
            Assert.Equal(1, brawler.weaponIndex);
            Assert.Equal(Color.white, brawler.weaponSelections.GetChild(1).GetComponent<Image>().color);
            Press(Key.RightShift);
            Assert.Single(All<MineWeapon>());
            Assert.Equal(65, brawler.ammoCount);

            Press(Key.PageUp);
            Place(ships[1], -10, 30);
            Press(Key.RightShift);
            Assert.Single(All<CannonWeapon>());
            Assert.Equal(40, brawler.ammoCount);
            // The cannon kicks the ship back by kickbackForce (5) times its weight (0.8).
            Assert.InRange(ships[1].GetComponent<Rigidbody2D>().linearVelocity.y, -4.5f, -3.9f);

            Press(Key.PageUp);
            Place(ships[1], -10, 30);
            Down(Key.RightShift);
            Wait(0.5f);
            var arc = All<ArcShield>().Single();
            Assert.Equal(brawler.frontSpawnPoint.position, arc.transform.position);
            Assert.InRange(brawler.ammoCount, 29, 31);
            // The secondary boosts the ship along the shield's facing by speedBoostForce (10).
            float vy = ships[1].GetComponent<Rigidbody2D>().linearVelocity.y;
            Press(Key.Enter);
            Assert.InRange(ships[1].GetComponent<Rigidbody2D>().linearVelocity.y - vy, 9.5f, 10);
            Assert.InRange(brawler.ammoCount, 9, 11);
            Up(Key.RightShift);
            Assert.Null(brawler.weaponInstance);

            Press(Key.PageUp);
            Down(Key.RightShift);
            Wait(0.3f);
            Assert.Single(All<BallShield>());
            Assert.NotEmpty(All<BallShieldBall>());
            Up(Key.RightShift);
            Assert.All(All<BallShieldBall>(), b => Assert.False(b.isConnected));

            // The wheel wraps both ways; a shot costing more than the ammo left is refused.
            Press(Key.PageUp);
            Assert.Equal(0, brawler.weaponIndex);
            Press(Key.Home);
            Assert.Equal(4, brawler.weaponIndex);
            Press(Key.PageUp);
            float left = brawler.ammoCount;
            Wait(1f);
            Press(Key.RightShift);
            Assert.Single(All<MissileWeapon>());
            Assert.Equal(left, brawler.ammoCount);

            // With no activation delay a missile may home at once, and a mine chase.
            Game.Set(Find<MissileWeapon>("Missile"), "activationTimerStartValue", 0f);
            Game.Set(Find<MineWeapon>("Mine"), "activationTimer", 0f);
            Game.Set(brawler, "ammoCount", 100f);
            Wait(3f);
            Down(Key.RightShift);
            Assert.True(Member<bool>(All<MissileWeapon>().Single(), "isFollowing"));
            Up(Key.RightShift);
            Press(Key.PageUp);
            Press(Key.RightShift);
            Assert.True(Member<bool>(All<MineWeapon>().Single(), "isFollowing"));
        }

        // ---- damage and death ----

        [Fact]
        public void CrashesAndHitsDamageAndTheLastShooterIsCreditedFor025Seconds()
        {
            var ships = Match(new[] { "Ann", "Bob" });
            PlayerHealthLogic a = ships[0].GetComponent<PlayerHealthLogic>(), b = ships[1].GetComponent<PlayerHealthLogic>();
            // The ground's top is at y -25; a ship's radius is 1. A crash at about 3.5 m/s stays
            // under the impulse threshold (4); at about 10 m/s it costs impulse * hullStrength (0.5).
            Place(ships[0], -40, -23.8f, 0, -3);
            Wait(0.2f);
            Assert.Equal(80, a.health);
            Place(ships[0], -40, 0);
            EngineHost.RunFrames(2);
            Place(ships[0], -40, -23.8f, 0, -10);
            Wait(0.2f);
            Assert.InRange(a.health, 74.5f, 75f);

            // Weapon damage is multiplied by shieldStrength.
            b.shieldStrength = 2;
            b.TakeDamageWithShooter(5, 0);
            Assert.Equal(70, b.health);

            // Meter: fill health/max; yellow to green above half, red to yellow above a tenth,
            // black to red below.
            var meter = Member<Image>(b, "healthMeter");
            b.UpdateHealth(60);
            Assert.Equal(0.75f, meter.fillAmount);
            Assert.Equal(Color.Lerp(Color.yellow, Color.green, 0.5f), meter.color);
            b.UpdateHealth(24);
            Assert.Equal(Color.Lerp(Color.red, Color.yellow, 0.5f), meter.color);
            b.UpdateHealth(4);
            Assert.Equal(Color.Lerp(Color.red, Color.black, 0.5f), meter.color);

            // A crash within 0.25 s of a hit credits the shooter; a later one counts as a crash.
            b.TakeDamageWithShooter(1, 0);
            Wait(0.1f);
            b.TakeDamage(10);
            Assert.False(b.isAlive);
            // Bob's death blast is his own.
            Assert.Equal(1, All<Explosion>().Single().shooterActorId);
            Assert.Equal("1", Text("Score1"));
            a.TakeDamageWithShooter(1, 1);
            Wait(0.3f);
            // Ann holds Fire4 (abandon on release) as she dies: her controls go without a pilot.
            Down(Key.R);
            a.TakeDamage(1000);
            Assert.Equal("0", Text("Score1"));
            Assert.Equal("0", Text("Score2"));
            Wait(0.5f);
            Assert.Empty(All<PilotControlLogic>());
        }

        // ---- explosions ----

        [Fact]
        public void ExplosionsFallOffPushChainAndCutTheLevelUntilReset()
        {
            var ships = Match(new[] { "Ann", "Bob" });
            Place(ships[0], -5, 20);
            Place(ships[1], 9, 20);
            var mine = Object.Instantiate(Member<GameObject[]>(ships[0].GetComponent<WeaponsLogic>(), "weapons")[1], new Vector3(0, 26, 0), Quaternion.identity);
            mine.SetActive(true);
            mine.GetComponent<MineWeapon>().ResetState();
            var farMine = Object.Instantiate(mine, new Vector3(0, 12, 0), Quaternion.identity);
            farMine.GetComponent<MineWeapon>().ResetState();
            Blast(0, 20, 1, new ExplosionData(10, 30, 500));

            // Damage falls off with distance down to a third (0.33) of MaxDamage; the push falls
            // to zero at the radius and is scaled by the ship's weight (1.2).
            Assert.Equal(80 - 15, ships[0].GetComponent<PlayerHealthLogic>().health, 3);
            Assert.Equal(80 - 0.33f * 30, ships[1].GetComponent<PlayerHealthLogic>().health, 3);
            EngineHost.RunFrames(2);
            Assert.Equal(-250 * 1.2f * Time.fixedDeltaTime, ships[0].GetComponent<Rigidbody2D>().linearVelocity.x, 3);
            Assert.Equal(50 * 1.2f * Time.fixedDeltaTime, ships[1].GetComponent<Rigidbody2D>().linearVelocity.x, 3);
            // The growing blast reaches each mine (0.06 s, 0.08 s) and sets it off at once.
            Assert.True(mine != null && farMine != null);
            Wait(0.2f);
            Assert.True(mine == null && farMine == null);

            var level = Find<D2dDestructibleSprite>("Level");
            int solid = level.SolidCount;
            Blast(30, -25, 0, new ExplosionData(2, 10, 0));
            Assert.True(level.SolidCount < solid);
            Find<LevelManager>("LevelManager").ResetRoom();
            Assert.Equal(solid, level.SolidCount);
        }

        // ---- healing zone (local) ----

        [Fact]
        public void HealingZoneHealsRechargesOpensTheWheelLocksRotationAndWindsDown()
        {
            var ann = Match(new[] { "Ann" })[0];
            PlayerHealthLogic health = ann.GetComponent<PlayerHealthLogic>();
            WeaponsLogic weapons = ann.GetComponent<WeaponsLogic>();
            health.health = 50;
            weapons.ammoCount = 10;
            // The zone's top is at y -23, centred on x 70.
            Place(ann, 70, -21.9f, 45);
            Wait(1f);
            Assert.InRange(health.health, 54, 55);
            Assert.InRange(weapons.ammoCount, 10.2f, 10.25f);
            Assert.Equal(0, Z(ann), 3);
            Assert.True(weapons.weaponSelectHud.activeSelf);
            Assert.Equal(5, weapons.weaponSelections.childCount);
            Assert.Equal(Color.green, Find<Light2D>("ZoneLight").color);
            Assert.True(Find<ParticleSystem>("ZoneParticles").isPlaying);
            Press(Key.E);
            Assert.Equal(1, weapons.weaponIndex);

            Place(ann, 70, 0, 45);
            Wait(0.5f);
            Assert.False(weapons.weaponSelectHud.activeSelf);
            Assert.False(Member<bool>(ann.GetComponent<MovementLogic>(), "healingZoneRotationLock"));
            Assert.Equal(Color.white, Find<Light2D>("ZoneLight").color);
            Assert.False(Find<ParticleSystem>("ZoneParticles").isPlaying);
            Press(Key.E);
            Assert.Equal(1, weapons.weaponIndex);
        }

        // ---- pilot ----

        [Fact]
        public void PilotAbandonsWalksJumpsShootsHooksClimbsAndBoardsKeepingTheShipsState()
        {
            // Bob tries Ann's Scout, picks the Brawler and leaves: Ann's Scout stays a Scout.
            Lobby(new[] { "Ann", "Bob" }, new[] { 0, 0 });
            Pick(2, 1);
            Run("click RemovePlayer");
            Run("click StartGame");
            Wait(6.5f);
            var ship = Find("Ann0");
            Place(ship, 60, -24);
            var weapons = ship.GetComponent<WeaponsLogic>();
            GameObject cannon = Member<GameObject[]>(weapons, "weapons")[2];
            ship.GetComponent<PlayerHealthLogic>().health = 50;
            weapons.ammoCount = 33;
            weapons.specialWeaponPrefab = cannon;

            Press(Key.R);
            Assert.Equal(Color.gray, ship.GetComponent<SpriteRenderer>().color);
            Assert.True(weapons.boardCollider.activeSelf);
            Wait(0.2f);
            var pilot = All<PilotControlLogic>().Single();
            Assert.Equal("Ann", pilot.playerNameText.text);
            Assert.Equal(0, pilot.playerIndex);
            Assert.Same(pilot.transform, Find<CinemachineCamera>("VirtualCamera1").Follow);
            var body = pilot.GetComponent<Rigidbody2D>();

            Down(Key.D);
            Wait(0.5f);
            Assert.Equal(6, body.linearVelocity.x);
            Up(Key.D);
            Assert.Equal(0, body.linearVelocity.x);
            Down(Key.LeftShift);
            EngineHost.Frame();
            Assert.InRange(body.linearVelocity.y, 9, 10);
            Up(Key.LeftShift);
            Wait(1.5f);

            Press(Key.Space);
            var round = All<Ammunation>().Single();
            Assert.Equal(TurretType.Pistol, round.turretType);
            Assert.Equal(0, round.shooterActorId);
            Assert.Equal(10, round.explosionData.MaxDamage);
            Assert.InRange(round.ammoSpeed.x, 24.9f, 25);

            // Standing still on a 30 degree ramp, the slope checks from the feet find it and
            // hold the pilot with full friction.
            var ramp = new GameObject("Ramp");
            ramp.layer = LayerMask.NameToLayer("Indestructible");
            ramp.transform.position = new Vector3(40, -25, 0);
            ramp.AddComponent<PolygonCollider2D>().points = new[] { Vector2.zero, new Vector2(2, 0), new Vector2(2, 1.1547f) };
            Place(pilot.gameObject, 41.6f, -22);
            Wait(1f);
            Assert.Same(Member<PhysicsMaterial2D>(pilot, "fullFriction"), body.sharedMaterial);

            // The hook flies right into the right wall (x 95), hinges the pilot to its rope,
            // and W climbs toward it; the jump key lets go with an air jump.
            Place(pilot.gameObject, 85, -24);
            Press(Key.F);
            Wait(1f);
            var hook = All<Hook>().Single();
            Assert.True(hook.isConnected);
            Assert.NotNull(pilot.GetComponent<HingeJoint2D>());
            float x = pilot.transform.position.x;
            Down(Key.W);
            Wait(1f);
            Up(Key.W);
            Assert.True(pilot.transform.position.x > x + 1, $"climbed from {x} to {pilot.transform.position.x}");
            Press(Key.LeftShift);
            Assert.Empty(All<Hook>());
            Assert.Null(pilot.GetComponent<HingeJoint2D>());
            Assert.True(body.linearVelocity.y > 9);

            // Boarding the free ship (within its board trigger) with Fire4 held makes a new ship
            // of its kind with its health, ammo and special weapon.
            Wait(2f);
            Place(pilot.gameObject, 61.5f, -24);
            Down(Key.R);
            Wait(0.2f);
            Up(Key.R);
            Assert.True(pilot == null && ship == null);
            var boarded = Find("Ann0");
            Assert.Equal("Scout", boarded.GetComponent<PlayerLogic>().shipName);
            Assert.Equal(50, boarded.GetComponent<PlayerHealthLogic>().health);
            Assert.Equal(33, boarded.GetComponent<WeaponsLogic>().ammoCount);
            Assert.Same(cannon, boarded.GetComponent<WeaponsLogic>().specialWeaponPrefab);
            Assert.False(boarded.GetComponent<WeaponsLogic>().boardCollider.activeSelf);
        }

        // ---- rules ----

        [Fact]
        public void EqualStatsShareARankAndInverseRanksPutTheLowerValueFirst()
        {
            Run("scene LocalPlay");
            var ships = Member<GameObject[]>(Find<LocalGameMaster>("LocalGameMaster"), "playerCharacters");
            // Before the lobby's Start ranks them: Sniper's speed ties Scout's (14), Brawler's
            // weight ties Sniper's (1; weight ranks inverse).
            ships[2].GetComponent<MovementLogic>().maxSpeed = 14;
            ships[1].GetComponent<MovementLogic>().weightFactor = 1;
            Wait(0.1f);
            float[] Ranks() => new[] { Find<Slider>("speed1").value, Find<Slider>("weight1").value };
            Assert.Equal(new float[] { 2, 1 }, Ranks());
            Pick(1, 1);
            Assert.Equal(new float[] { 1, 2 }, Ranks());
            Pick(1, 2);
            Assert.Equal(new float[] { 2, 2 }, Ranks());
            Assert.Equal(3, Find<Slider>("speed1").maxValue);
        }

        [Fact]
        public void AddScoreCreditsAKillerAndChargesSelfKillsAndDeathsWithoutAShooter()
        {
            Run("scene LocalPlay");
            Wait(0.1f);
            var gc = Controller;
            void AddScore(int player, int? shooter) =>
                typeof(GameController).GetMethod("AddScore", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(gc, new object[] { player, shooter });
            AddScore(2, 3);
            Assert.Equal("1", Text("Score4"));
            Assert.Equal("0", Text("Score3"));
            AddScore(2, 2);
            AddScore(2, null);
            Assert.Equal("-2", Text("Score3"));
            Assert.Equal(new[] { 0, 0, -2, 1 }, Member<int[]>(gc, "playerScore"));
        }

        [Fact]
        public void AnArcShieldHalvesABlastWithAFloorOf001()
        {
            var ships = Match(new[] { "Ann", "Bob" });
            var weapons = ships[0].GetComponent<WeaponsLogic>();
            var arc = Member<GameObject[]>(weapons, "weapons")[3].GetComponent<ArcShield>();
            var d = arc.DampenExplosion(new ExplosionData(3, 0.015f, 10));
            Assert.Equal((1.5f, 0.01f, 5f), (d.Radius, d.MaxDamage, d.ExplosionForce));

            // Bob fires down into the arc shield Ann holds above her ship: the round's blast
            // (radius 2.5, Bob's damage 8, force 100) comes out halved.
            weapons.ActivateWeaponSelection();
            for (int i = 0; i < 3; i++) Press(Key.E);
            Place(ships[0], 0, 0);
            Place(ships[1], 0, 20, 180);
            Down(Key.F);
            Press(Key.RightCtrl);
            Until(() => All<Explosion>().Length > 0);
            var blast = All<Explosion>().Single().explosionData;
            Assert.Equal((1.25f, 4f, 50f), (blast.Radius, blast.MaxDamage, blast.ExplosionForce));
            Up(Key.F);
        }

        [Fact]
        public void TheSpawnSearchFallsBackToTheOriginWhenEveryPointIsBlocked()
        {
            Lobby(new[] { "Ann" });
            var blocker = new GameObject("Blocker").AddComponent<BoxCollider2D>();
            blocker.size = new Vector2(400, 400);
            // Trigger colliders do not block a spawn point; solid ones within 10 units do.
            blocker.isTrigger = true;
            Vector3 p = Utils.GetRandomSpawnPosition();
            Assert.True(p != Vector3.zero && p.x >= -80 && p.x <= 80 && p.y >= -10 && p.y <= 40, p.ToString());
            blocker.isTrigger = false;
            Assert.Equal(Vector3.zero, Utils.GetRandomSpawnPosition());
            // The first spawn point is picked when Start is clicked, before the countdown.
            Run("click StartGame");
            Object.Destroy(blocker.gameObject);
            Wait(6.5f);
            Vector3 ship = Find("Ann0").transform.position;
            Assert.Equal(0, ship.x);
            Assert.InRange(ship.y, -1, 0);
        }

        [Fact]
        public void ARoundPassesItsOwnShooterOnlyInItsFirst015Seconds()
        {
            var ships = Match(new[] { "Ann", "Bob" });
            PlayerHealthLogic ann = ships[0].GetComponent<PlayerHealthLogic>();
            GameObject prefab = Member<GameObject>(ships[0].GetComponent<WeaponsLogic>(), "ammo");
            Ammunation Round(float x, int shooter, float vx)
            {
                var r = Object.Instantiate(prefab, new Vector3(x, 10, 0), Quaternion.identity).GetComponent<Ammunation>();
                r.gameObject.SetActive(true);
                r.ResetState();
                r.shooterActorId = shooter;
                r.ammoSpeed = new Vector2(vx, 0);
                return r;
            }
            Place(ships[0], 0, 10);
            Place(ships[1], 50, 10);
            ships[0].GetComponent<Rigidbody2D>().gravityScale = 0;
            var own = Round(0, 0, 0);
            Wait(0.3f);
            Assert.True(own != null);
            Assert.Equal(80, ann.health);

            var other = Round(0, 1, 0);
            EngineHost.RunFrames(2);
            Assert.True(other == null);
            Assert.True(ann.health < 80);

            float health = ann.health;
            var late = Round(-5, 0, 15);
            Wait(0.5f);
            Assert.True(late == null);
            Assert.True(ann.health < health);
        }
    }
}