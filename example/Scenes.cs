/*
 * Builds the four scenes' object trees in code and stores the network prefabs that the peer
 * commands spawn. Go creates and names each object and records it for Find, and Set then wires
 * each component's serialised fields by name, often with objects built in the same call. Each
 * scene builds its prefabs once under an inactive Prefabs holder, in dependency order: the
 * explosion, then rounds and weapons that point at it, then the pilot and ships. Local and network
 * play share the Explosion, Round, Weapons and Ship builders; their net flag picks the network
 * components and adds a NetworkObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Destructible2D;
using Fusion;
using OverThrust.Global;
using OverThrust.Global.Utilities;
using OverThrust.Local.Managers;
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using OverThrust.Local.Weapons;
using OverThrust.Network.Managers;
using OverThrust.Network.Player;
using OverThrust.Network.UI;
using OverThrust.Network.Utilities;
using OverThrust.Network.Weapons;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using LocalZone = OverThrust.Local.Utilities.HealingZone;
using NetZone = OverThrust.Network.Utilities.HealingZone;

namespace Example
{
    /// <summary>
    /// The scenes, built in code from the game's components the way their fields and callers
    /// expect. Prefabs sit under an inactive "Prefabs" holder of their scene.
    /// </summary>
    public static partial class Game
    {
        /// <summary>
        /// Set by BuildNetworkPlay; the peer's ship is always spawned from the first entry, the
        /// Scout.
        /// </summary>
        public static GameObject[] NetShips;
        /// <summary>
        /// Set by BuildNetworkPlay and spawned by peer blast.
        /// </summary>
        public static GameObject NetExplosion;
        /// <summary>
        /// In each scene every stat gets sliders named stat plus player number and a manager field
        /// named stat plus Slider; this order pairs each slider array with its stat.
        /// </summary>
        public static readonly string[] Stats = { "speed", "acceleration", "weight", "agility", "health", "damage", "ammo", "firerate", "accuracy" };

        // ---- small builders ----

        private static GameObject Go(string name, GameObject parent = null, bool active = true, string tag = null, string layer = null, float x = 0, float y = 0)
        {
            var go = new GameObject(name);
            // Parented without keeping world position, so x and y are local to the parent.
            if (parent != null) go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = new Vector3(x, y, 0);
            if (tag != null) go.tag = tag;
            // Layer names are the ones Setup registered.
            if (layer != null) go.layer = LayerMask.NameToLayer(layer);
            // Deactivated after tag and layer are set; children added later under an inactive
            // object are inactive in the hierarchy.
            if (!active) go.SetActive(false);
            // The first object of a name stays recorded unless it has been destroyed, so a later
            // duplicate, such as a second Hud, doesn't replace it.
            if (!named.TryGetValue(name, out var old) || old == null) named[name] = go;
            return go;
        }

        /// <summary>
        /// The object and its component share a name, so Find and Show reach the component through
        /// it.
        /// </summary>
        private static T Add<T>(string name, GameObject parent = null, bool active = true) where T : Component => Go(name, parent, active).AddComponent<T>();

        private static TMP_Text Label(GameObject parent, string name, string text = "", bool active = true)
        {
            var t = Add<TextMeshProUGUI>(name, parent, active);
            t.text = text;
            return t;
        }

        private static Button Btn(GameObject parent, string name, UnityAction onClick = null)
        {
            var go = Go(name, parent);
            go.AddComponent<Image>();
            // The click command invokes onClick directly, so a button needs no layout or raycast
            // to be pressed.
            var b = go.AddComponent<Button>();
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        private static Slider Sld(GameObject parent, string name, UnityAction<float> onChange = null)
        {
            var s = Add<Slider>(name, parent);
            // Handlers receive the new value, though the audio volume handlers ignore it.
            if (onChange != null) s.onValueChanged.AddListener(onChange);
            return s;
        }

        private static TMP_InputField Field(GameObject parent, string name)
        {
            var f = Add<TMP_InputField>(name, parent);
            // The InputFieldActions type is looked up by full name in the assembly that holds
            // MainMenu instead of being referenced directly.
            f.gameObject.AddComponent(typeof(MainMenu).Assembly.GetType("OverThrust.Global.InputFieldActions"));
            return f;
        }

        private static LayerMask Mask(params string[] layers) => LayerMask.GetMask(layers);

        /// <summary>
        /// The first selected object, when given, is where menu navigation starts.
        /// </summary>
        private static void EventSys(GameObject first = null) => Add<EventSystem>("EventSystem").firstSelectedGameObject = first;

        // ---- MainMenu: the persistent managers, settings, version check, menu ----

        private static void BuildMainMenu()
        {
            var prefabs = Go("Prefabs", null, false);
            BuildAudioManager();
            Add<InputTracker>("InputTracker");
            BuildVirtualKeyboard();

            var gm = Add<GraphicsManager>("GraphicsPanel");
            GameObject gp = gm.gameObject;
            // Set hands the graphics manager its two toggles and the three labels for resolution,
            // mode and refresh rate.
            Set(gm, "vsyncToggle", Add<Toggle>("VSyncToggle", gp), "fullScreenToggle", Add<Toggle>("FullScreenToggle", gp),
                "resolutionDisplayText", Label(gp, "ResolutionText"), "modeDisplayText", Label(gp, "ModeText"), "refreshRateText", Label(gp, "RefreshRateText"));
            // Each button's click calls the matching manager method directly.
            Btn(gp, "PreviousResolution", gm.PreviousResolution);
            Btn(gp, "NextResolution", gm.NextResolution);
            Btn(gp, "PreviousRefreshRate", gm.PreviousRefreshRate);
            Btn(gp, "NextRefreshRate", gm.NextRefreshRate);
            Btn(gp, "PreviousMode", gm.PreviousMode);
            Btn(gp, "NextMode", gm.NextMode);
            Btn(gp, "ApplyGraphics", gm.ApplyGraphics);

            var vc = Add<VersionChecker>("VersionChecker");
            // Inactive at start; Find still reaches the panel and its download button through the
            // active VersionChecker's tree.
            var panel = Go("VersionPanel", vc.gameObject, false);
            // The URL targets VersionPort on loopback, where the serve command listens. With
            // nothing served the check gets no version, and while this object exists Wait runs
            // frames in real time.
            Set(vc, "versionFileURL", $"http://127.0.0.1:{VersionPort}/version.txt", "versionText", Label(vc.gameObject, "VersionText"),
                "versionPanel", panel, "versionPanelButton", Btn(panel, "DownloadButton", vc.DownloadGame).gameObject);

            var mm = Add<MainMenu>("MainMenu");
            var start = Btn(mm.gameObject, "StartLocal", mm.StartLocal);
            Btn(mm.gameObject, "StartMultiplayer", mm.StartMultiplayer);
            Btn(mm.gameObject, "AudioSettings", mm.AudioSettings);
            Btn(mm.gameObject, "DeletePreferences", mm.ClearPlayerPrefs);
            Btn(mm.gameObject, "ExitGame", mm.ExitGame);
            // StartLocal is selected first for keyboard and gamepad navigation.
            EventSys(start.gameObject);
        }

        private static void BuildAudioManager()
        {
            var am = Add<AudioManager>("AudioManager");
            var panel = Go("AudioPanel", am.gameObject, false);
            // Back hides the panel before calling OpenMenu.
            Btn(panel, "AudioBack", () => { panel.SetActive(false); am.OpenMenu(); });
            Btn(panel, "NextSong", () => am.ChangeSong(1));
            Btn(panel, "PreviousSong", () => am.ChangeSong(-1));
            var black = Add<Image>("LoadingScreen", am.gameObject);
            black.color = Color.black;
            // These two effects are marked to loop; the three music names are kept out of the
            // effects list.
            string[] loops = { "ArcShieldLoop", "BallShieldLoop" };
            string[] music = { "Nebula", "Drift", "Overdrive" };
            Set(am, "audioMenu", panel, "musicText", Label(panel, "MusicText"), "blackScreen", black.gameObject,
                "volumeSlider", Sld(panel, "MusicVolume", v => am.MusicVolume()), "effectsVolumeSlider", Sld(panel, "EffectsVolume", v => am.EffectsVolume()));
            // Every clip except the music becomes a Sound at half volume, e.g. ArcShieldLoop with
            // loop on and Crash with loop off.
            am.sounds = Clips.Where(c => !music.Contains(c.Key)).Select(c => new Sound { name = c.Key, clip = c.Value, volume = 0.5f, loop = loops.Contains(c.Key) }).ToArray();
            // Music in this order, each track at half volume.
            am.musics = music.Select(m => new Music { name = m, clip = Clips[m], volume = 0.5f }).ToArray();
        }

        private static void BuildVirtualKeyboard()
        {
            var vk = Add<VirtualKeyboard>("VirtualKeyboard");
            var board = Go("KeyboardPanel", vk.gameObject);
            // The key prefab is a KeyButton under an inactive holder, and its KeyLabel child is
            // the text that Find's last fallback compares.
            var key = Btn(Go("KeyPrefab", vk.gameObject, false), "KeyButton");
            Label(key.gameObject, "KeyLabel");
            Btn(board, "Space", vk.Space);
            Btn(board, "BackSpace", vk.BackSpace);
            Btn(board, "Enter", vk.Enter);
            Btn(board, "Shift", vk.ToggleCase);
            // The two labels and the Keys container all sit under KeyboardPanel, which is itself
            // handed over as virtualKeyboard.
            Set(vk, "buttonPrefab", key.gameObject, "textFieldName", Label(board, "KeyboardFieldName"), "textFieldToPush", Label(board, "KeyboardFieldText"),
                "buttonContainer", Go("Keys", board).transform, "virtualKeyboard", board);
        }

        // ---- the level: background, destructible ground, walls, spawn area ----

        private static D2dDestructibleSprite BuildLevel()
        {
            Add<ParallaxBackground>("Background").parallaxEffectMultiplier = 0.5f;
            // On the Destructible layer at y -30; with a 200 by 10 box, the ground spans x -100 to
            // 100 and y -35 to -25.
            var level = Go("Level", null, true, null, "Destructible", 0, -30);
            level.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            level.AddComponent<BoxCollider2D>().size = new Vector2(200, 10);
            foreach (var (name, x) in new[] { ("WallLeft", -100f), ("WallRight", 100f) })
                Go(name, null, true, null, "Indestructible", x, 20).AddComponent<BoxCollider2D>().size = new Vector2(10, 110);
            // The spawn area is read for its bounds only, so its collider is off and touches nothing.
            var area = Go("Area", null, true, "Area").AddComponent<PolygonCollider2D>();
            // The bounds run from x -80 to 80 and y -10 to 40, all above the ground top at -25.
            area.points = new[] { new Vector2(-80, -10), new Vector2(80, -10), new Vector2(80, 40), new Vector2(-80, 40) };
            area.enabled = false;
            // Added last, beside the renderer and collider; the level and pause managers receive
            // this component.
            return level.AddComponent<D2dDestructibleSprite>();
        }

        // ---- LocalPlay and TestEnvironment ----

        private static void BuildLocalPlay(bool test)
        {
            // No first selection in this scene.
            EventSys();
            var prefabs = Go("Prefabs", null, false);
            // Built in dependency order: the round and the weapons reference the explosion, the
            // pilot references the round, and the ships reference all of them.
            var explosion = Explosion(prefabs, false);
            var round = Round(prefabs, false, explosion);
            var weapons = Weapons(prefabs, false, explosion);
            var pilot = Pilot(prefabs, round);
            // Ship arguments in order are speed, acceleration, rotate speed, weight, health,
            // damage, fire rate, accuracy, max ammo, turret, gun count and hyper mode; the Scout
            // has 2 guns and 80 health.
            var ships = new[]
            {
                Ship(prefabs, false, "Scout", 14, 18, 4, 1.2f, 80, 8, 0.15f, 3, 80, "MachineGun", 2, false, round, weapons, pilot),
                Ship(prefabs, false, "Brawler", 10, 14, 2.5f, 0.8f, 120, 6, 0.5f, 12, 100, "Shotgun", 3, true, round, weapons, pilot),
                Ship(prefabs, false, "Sniper", 12, 16, 3f, 1f, 90, 35, 0.8f, 0.5f, 60, "Sniper", 1, false, round, weapons, pilot),
            };
            // Weltaro is built like a player ship but goes only to the GameController's weltaro
            // field, not to the lobby's ship list.
            var weltaro = Ship(prefabs, false, "Weltaro", 20, 25, 5, 0.5f, 200, 15, 0.1f, 2, 200, "MachineGun", 2, true, round, weapons, pilot);

            var hud = Go("Hud");
            var gc = Add<GameController>("GameController");
            var cams = new Camera[4];
            var vcams = new CinemachineCamera[4];
            var blacks = new Image[4];
            var counts = new TMP_Text[4];
            var scores = new TMP_Text[4];
            // Four player slots, each with a camera, a virtual camera, a black screen, a countdown
            // and a score that starts at 0.
            for (int i = 0; i < 4; i++)
            {
                // Camera1, the main camera the background follows, is on from the start.
                cams[i] = Go($"Camera{i + 1}", null, i == 0, i == 0 ? "MainCamera" : null).AddComponent<Camera>();
                // Virtual cameras start inactive, each on an object that also carries a
                // CameraHandler.
                vcams[i] = Add<CameraHandler>($"VirtualCamera{i + 1}", null, false).gameObject.AddComponent<CinemachineCamera>();
                // Each engine camera shows its own virtual camera, through its own channel.
                cams[i].gameObject.AddComponent<CinemachineBrain>().ChannelMask = vcams[i].OutputChannel = (OutputChannels)(1 << i);
                blacks[i] = Add<Image>($"BlackScreen{i + 1}", hud, false);
                counts[i] = Label(hud, $"Countdown{i + 1}", "", false);
                scores[i] = Label(hud, $"Score{i + 1}", "0");
            }
            // Built after the cameras, so the background's LateUpdate sees this frame's camera move.
            var level = BuildLevel();
            // weapons[0], the missile, serves as both the start and the default special weapon;
            // each array is handed over whole, one entry per slot, and activePlayerCount starts at
            // 1.
            Set(gc, "weltaro", weltaro, "startSpecialWeapon", weapons[0], "defaultSpecialWeapon", weapons[0], "explosionprefab", explosion,
                "blackScreen", blacks, "playerCountDownText", counts, "activePlayerCount", 1, "virtualCameras", vcams, "cameras", cams, "playerScoreText", scores);
            Add<PlayerInputManager>("PlayerInputManager");
            // The ground is the only destructible object given to the level manager.
            Set(Add<LevelManager>("LevelManager"), "stampTexturePath", StampPath, "destructibleObjects", new[] { level });

            // At x 70, y -24, just above the ground top at -25, with an 8 by 2 box collider.
            var zone = Go("HealingZone", null, true, null, null, 70, -24);
            zone.AddComponent<BoxCollider2D>().size = new Vector2(8, 2);
            Set(zone.AddComponent<LocalZone>(), "light2D", Add<Light2D>("ZoneLight", zone), "particles", Add<ParticleSystem>("ZoneParticles", zone));

            var pm = Add<PauseMenu>("PauseMenu");
            var pausePanel = Go("PausePanel", pm.gameObject, false);
            // Resume calls PauseGame and is also handed over as pauseMainBtn.
            var resume = Btn(pausePanel, "Resume", pm.PauseGame);
            Btn(pausePanel, "ResetGame", pm.ResetGame);
            Btn(pausePanel, "PauseAudio", pm.AudioSettings);
            Set(pm, "pauseMenu", pausePanel, "pauseMainBtn", resume.gameObject, "destructibleLevel", level);

            // The test environment gets only the Scout, under the name Tester, and returns before
            // the lobby and LocalGameMaster are built.
            if (test)
            {
                Set(Add<TestEnvironment>("TestEnvironment"), "defaultPrefab", new[] { ships[0] }, "playerNames", new[] { "Tester" });
                return;
            }
            var lgm = Add<LocalGameMaster>("LocalGameMaster");
            // Added to the pause panel only outside the test environment, because it calls the
            // LocalGameMaster.
            Btn(pausePanel, "PauseMainMenu", lgm.MainMenu);
            var lobby = Go("Lobby");
            Btn(lobby, "AddPlayer", () => lgm.ChangePlayerCount(1));
            Btn(lobby, "RemovePlayer", () => lgm.ChangePlayerCount(-1));
            // The lobby is hidden after StartGame returns.
            Btn(lobby, "StartGame", () => { lgm.StartGame(); lobby.SetActive(false); });
            Btn(lobby, "LobbyMainMenu", lgm.MainMenu);
            var fields = new TMP_InputField[4];
            var panels = new GameObject[4];
            var buttonPanels = new Transform[4];
            var turrets = new TMP_Text[4];
            var sliders = Stats.Select(_ => new Slider[4]).ToArray();
            // Only the first ship panel starts active; e.g. p = 2 builds ShipPanel3 with
            // PlayerName3, ShipButtons3, Turret3 and sliders such as health3.
            for (int p = 0; p < 4; p++)
            {
                panels[p] = Go($"ShipPanel{p + 1}", lobby, p == 0);
                fields[p] = Field(panels[p], $"PlayerName{p + 1}");
                buttonPanels[p] = Go($"ShipButtons{p + 1}", panels[p]).transform;
                turrets[p] = Label(panels[p], $"Turret{p + 1}");
                // sliders[s][p] is stat s for player p, so each stat's array holds one slider per
                // player.
                for (int s = 0; s < Stats.Length; s++) sliders[s][p] = Sld(panels[p], $"{Stats[s]}{p + 1}");
            }
            Set(lgm, "playerCountText", Label(lobby, "PlayerCount"), "playerNameInputFields", fields, "shipSelectionPanels", panels, "playerCharacters", ships,
                "buttonPanels", buttonPanels, "buttonPrefab", ShipButton(prefabs), "turretType", turrets);
            // e.g. the speedSlider field gets the four speed sliders.
            for (int s = 0; s < Stats.Length; s++) Set(lgm, Stats[s] + "Slider", sliders[s]);
        }

        private static GameObject ShipButton(GameObject prefabs)
        {
            // Sits under the Prefabs holder, so it stays inactive in the hierarchy.
            var b = Btn(prefabs, "ShipButton");
            Add<Image>("ShipImage", b.gameObject);
            return b.gameObject;
        }

        // ---- prefabs shared by both modes (net picks the network components) ----

        private static GameObject Explosion(GameObject prefabs, bool net)
        {
            // Tagged Explosion in both modes; the network copy is named NetExplosion.
            var e = Go(net ? "NetExplosion" : "Explosion", prefabs, true, "Explosion");
            var sprite = Add<SpriteRenderer>("Blast", e);
            sprite.sprite = BlankSprite;
            // Network prefabs get their NetworkObject before the network component is added.
            if (net) e.AddComponent<NetworkObject>();
            Component c = net ? e.AddComponent<NetworkExplosion>() : e.AddComponent<Explosion>();
            // Explosions damage things on the Default, ship and pilot layers, and get the
            // Destructible layer and the StampPath texture.
            Set(c, "damageableLayer", Mask("Default", "ShipLayer", "PilotLayer"), "destructibleLayer", Mask("Destructible"),
                "explosionSprite", sprite, "stampTexturePath", StampPath);
            return e;
        }

        private static GameObject Round(GameObject prefabs, bool net, GameObject explosion)
        {
            var r = Go(net ? "NetRound" : "Round", prefabs, true, "Bullet");
            // A kinematic trigger of radius 0.15, so physics contacts don't push the round.
            r.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            var col = r.AddComponent<CircleCollider2D>();
            col.radius = 0.15f;
            col.isTrigger = true;
            var trail = r.AddComponent<TrailRenderer>();
            if (net) r.AddComponent<NetworkObject>();
            Component c = net ? r.AddComponent<NetworkAmmunition>() : r.AddComponent<Ammunation>();
            // Through Set, the float array becomes the constructor arguments of the explosionData
            // field's type.
            Set(c, "trailRenderer", trail, "explosionPrefab", explosion, "explosionData", new[] { 2.5f, 10f, 100f });
            return r;
        }

        private static Component Weapon(GameObject prefabs, bool net, string name, Type local, Type network, RigidbodyType2D body, float gravity, float radius, float sensor = 0)
        {
            // Network weapons get a Net prefix, e.g. NetMissile.
            var w = Go((net ? "Net" : "") + name, prefabs);
            w.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            var rb = w.AddComponent<Rigidbody2D>();
            rb.bodyType = body;
            rb.gravityScale = gravity;
            // A body collider only when radius is above 0; both shields pass 0 and get none here.
            if (radius > 0) w.AddComponent<CircleCollider2D>().radius = radius;
            if (sensor > 0)
            {
                // An optional trigger child of the given radius; the missile uses 6 and the mine
                // 5.
                var s = Go("Sensor", w).AddComponent<CircleCollider2D>();
                s.radius = sensor;
                s.isTrigger = true;
            }
            if (net) w.AddComponent<NetworkObject>();
            var c = w.AddComponent(net ? network : local);
            // Shared defaults, which later Set calls may replace, as with the mine's
            // shooterIgnoreTime of 1.
            Set(c, "weaponImage", BlankSprite, "shooterIgnoreTime", 0.5f, "lastFireTime", 0f);
            return c;
        }

        /// <summary>Missile, mine, cannon, arc shield and ball shield, in the weapon wheel's order.</summary>
        private static GameObject[] Weapons(GameObject prefabs, bool net, GameObject explosion)
        {
            // After the two types come the body type, gravity scale, collider radius and sensor
            // radius.
            var missile = Weapon(prefabs, net, "Missile", typeof(MissileWeapon), typeof(NetworkMissileWeapon), RigidbodyType2D.Dynamic, 0, 0.3f, 6);
            // Set parses the spawnPointType strings into the field's enum, and explosionData
            // arrays become constructor arguments.
            Set(missile, "fireRate", 1f, "ammoConsumption", 20f, "damage", 30f, "soundEffect", "Missile", "spawnPointType", "Front",
                "explosionData", new[] { 3f, 30f, 200f }, "explosionPrefab", explosion, "activationTimerStartValue", 0.5f);
            var mine = Weapon(prefabs, net, "Mine", typeof(MineWeapon), typeof(NetworkMineWeapon), RigidbodyType2D.Kinematic, 0, 0.4f, 5);
            Set(mine, "fireRate", 1f, "ammoConsumption", 15f, "damage", 40f, "shooterIgnoreTime", 1f, "soundEffect", "Mine", "spawnPointType", "Rear",
                "explosionData", new[] { 3f, 40f, 200f }, "explosionPrefab", explosion, "deploySpeed", 4f, "activationTimer", 1f);
            // Only the cannon has gravity (scale 1); its own rigidbody is handed in as the cannon
            // ball body.
            var cannon = Weapon(prefabs, net, "Cannon", typeof(CannonWeapon), typeof(NetworkCannonWeapon), RigidbodyType2D.Dynamic, 1, 0.5f);
            Set(cannon, "fireRate", 1.5f, "ammoConsumption", 25f, "damage", 50f, "soundEffect", "Cannon", "spawnPointType", "Front",
                "explosionData", new[] { 4f, 50f, 300f }, "explosionPrefab", explosion, "kickbackForce", 5f, "cannonBallForce", 25f,
                "cannonBallRb2D", cannon.GetComponent<Rigidbody2D>());

            // No circle collider; a 2.5 by 0.4 box is added instead, and the object is tagged
            // ArcShield.
            var arc = Weapon(prefabs, net, "ArcShield", typeof(ArcShield), typeof(NetworkArcShield), RigidbodyType2D.Kinematic, 0, 0);
            arc.gameObject.tag = "ArcShield";
            arc.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(2.5f, 0.4f);
            Set(arc, "fireRate", 0.5f, "ammoConsumption", 20f, "isConstant", true, "hasSecondary", true, "soundEffect", "ArcShield",
                "loopingSoundEffect", "ArcShieldLoop", "powerDownSoundEffect", "PowerDown", "spawnPointType", "Front", "hitDamage", 10f, "hitForce", 20f,
                "leftPart", Add<ParticleSystem>("LeftPart", arc.gameObject), "rightPart", Add<ParticleSystem>("RightPart", arc.gameObject), "speedBoostForce", 10f);
            // The boost sound field is set only on the local arc shield.
            if (!net) Set(arc, "boostSoundEffect", "Boost");

            // The ball serves only as the ball shield's ballPrefab and is left out of the returned
            // list.
            var ball = Weapon(prefabs, net, "ShieldBall", typeof(BallShieldBall), typeof(NetworkBallShieldBall), RigidbodyType2D.Dynamic, 0, 0.3f);
            Set(ball, "hitDamage", 5f, "explosionData", new[] { 2f, 20f, 100f }, "explosionPrefab", explosion, "shieldSprite", ball.GetComponent<SpriteRenderer>(),
                "flyAwayForce", 5f, "spawnPointType", "Middle");
            // Only the network ball gets a PlatformEffector2D as its oneWay field.
            if (net) Set(ball, "oneWay", ball.gameObject.AddComponent<PlatformEffector2D>());
            var shield = Weapon(prefabs, net, "BallShield", typeof(BallShield), typeof(NetworkBallShield), RigidbodyType2D.Kinematic, 0, 0);
            Set(shield, "fireRate", 0.5f, "ammoConsumption", 15f, "isConstant", true, "soundEffect", "BallShield", "loopingSoundEffect", "BallShieldLoop",
                "powerDownSoundEffect", "PowerDown", "spawnPointType", "Middle", "radius", 3f, "speed", 180f, "timeBetweenBallInit", 0.2f,
                "flyAwayForce", 5f, "ballScale", Vector3.one, "ballPrefab", ball.gameObject, "ballCount", 3);
            // Five prefabs in wheel order; index 0, the missile, is passed as the start special
            // weapon in both modes.
            return new[] { missile, mine, cannon, arc, shield }.Select(c => c.gameObject).ToArray();
        }

        private static GameObject Ship(GameObject prefabs, bool net, string name, float speed, float accel, float rotate, float weight, float health,
            float damage, float fireRate, float accuracy, float ammoMax, string turret, int guns, bool hyper, GameObject round, GameObject[] weapons, GameObject pilot)
        {
            // Tagged Player on ShipLayer; the pilot uses PilotLayer instead.
            var s = Go(name, prefabs, true, "Player", "ShipLayer");
            s.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            s.AddComponent<Rigidbody2D>();
            s.AddComponent<CircleCollider2D>().radius = 1f;
            var hud = Add<Canvas>("Hud", s);
            var nameText = Label(hud.gameObject, "NameText");
            var healthMeter = Add<Image>("HealthMeter", hud.gameObject);
            var weaponsHud = Add<Canvas>("WeaponsHud", s);
            var weaponMeter = Add<Image>("WeaponMeter", weaponsHud.gameObject);
            var flames = new[] { Add<ParticleSystem>("Flame", s) };
            // Guns are spread 0.5 apart around x 0 at y 1.3: 3 guns sit at -0.5, 0 and 0.5, and 2
            // guns at -0.25 and 0.25.
            var shootPoints = Enumerable.Range(0, guns).Select(i => Go($"Gun{i + 1}", s, true, null, null, (i - (guns - 1) / 2f) * 0.5f, 1.3f).transform).ToArray();
            // These field lists serve both the local and the network components, which use the
            // same field names.
            object[] weaponFields =
            {
                "frontSpawnPoint", Go("FrontSpawn", s, true, null, null, 0, 1.6f).transform, "rearSpawnPoint", Go("RearSpawn", s, true, null, null, 0, -1.6f).transform,
                "middleSpawnPoint", Go("MiddleSpawn", s).transform, "maxAmmoCount", ammoMax, "weaponMeter", weaponMeter, "weaponHUD", weaponsHud.gameObject,
                "mainGunShootPoint", shootPoints, "ammo", round, "mainDamage", damage, "mainFireRate", fireRate, "accuracy", accuracy,
                "isHyperMode", hyper, "sniperVelocityFactor", 2f, "turretType", turret,
            };
            object[] moveFields = { "maxSpeed", speed, "rotateSpeed", rotate, "acceleration", accel, "fallFactor", 1.5f, "weightFactor", weight, "backFlames", flames };
            object[] healthFields = { "healthMeter", healthMeter, "maxHealth", health, "hullStrength", 0.5f, "shieldStrength", 1f };
            // e.g. "Shotgun ship" for the Brawler.
            string description = $"{turret} ship";
            // Network ships stop here with their four network components; they get no input,
            // weapon select, board trigger or pilot.
            if (net)
            {
                s.AddComponent<NetworkObject>();
                s.AddComponent<PlayerData>();
                Set(s.AddComponent<NetworkPlayerLogic>(), "shipName", name, "description", description, "hud", hud, "playerNameText", nameText);
                Set(s.AddComponent<NetworkMovementLogic>(), moveFields);
                Set(s.AddComponent<NetworkWeaponsLogic>(), weaponFields);
                Set(s.AddComponent<NetworkPlayerHealthLogic>(), healthFields);
                return s;
            }
            // Each local ship has its own PlayerInput with a newly created input actions asset.
            s.AddComponent<PlayerInput>().actions = new PlayerControls().asset;
            var select = Go("WeaponSelect", weaponsHud.gameObject, false);
            // Made by the constructor with a RectTransform rather than through Go, so Find's named
            // fallback doesn't record it.
            var icons = new GameObject("WeaponIcons", typeof(RectTransform));
            icons.transform.SetParent(select.transform, false);
            // A radius 2 trigger tagged UnOccupied on ShipLayer, handed to WeaponsLogic as
            // boardCollider.
            var board = Go("Board", s, true, "UnOccupied", "ShipLayer").AddComponent<CircleCollider2D>();
            board.radius = 2f;
            board.isTrigger = true;
            Set(s.AddComponent<PlayerLogic>(), "shipName", name, "description", description, "generalHud", hud, "weaponsHud", weaponsHud, "playerNameText", nameText);
            Set(s.AddComponent<MovementLogic>(), moveFields);
            Set(s.AddComponent<WeaponsLogic>(), weaponFields);
            // A second Set on the same WeaponsLogic adds the fields that only local ships have.
            Set(s.GetComponent<WeaponsLogic>(), "weaponSelectHud", select, "weaponsCanvas", weaponsHud.gameObject, "weaponSelections", icons.transform,
                "weapons", weapons, "pilot", pilot, "boardCollider", board.gameObject);
            Set(s.AddComponent<PlayerHealthLogic>(), healthFields);
            return s;
        }

        private static GameObject Pilot(GameObject prefabs, GameObject round)
        {
            // Rope node prefabs, kinematic bodies with hinge joints, given to the hook as
            // nodePrefab and weightNodePrefab.
            var node = Go("Node", prefabs);
            node.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            node.AddComponent<HingeJoint2D>();
            var weight = Go("WeightNode", prefabs);
            weight.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            weight.AddComponent<HingeJoint2D>();
            var hook = Go("Hook", prefabs);
            // Dynamic, so the walls and the ground send it contacts (it moves by its transform).
            hook.AddComponent<Rigidbody2D>().gravityScale = 0;
            hook.AddComponent<CircleCollider2D>().radius = 0.25f;
            hook.AddComponent<LineRenderer>();
            hook.AddComponent<HingeJoint2D>();
            Set(hook.AddComponent<Hook>(), "speed", 20f, "nodeDistance", 0.5f, "nodePrefab", node, "weightNodePrefab", weight);

            // A single pilot prefab, passed to every local ship; tagged Pilot on PilotLayer.
            var p = Go("Pilot", prefabs, true, "Pilot", "PilotLayer");
            p.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            p.AddComponent<Rigidbody2D>();
            p.AddComponent<CapsuleCollider2D>().size = new Vector2(1, 2);
            // Has its own PlayerInput, separate from the ship's.
            p.AddComponent<PlayerInput>().actions = new PlayerControls().asset;
            var hud = Go("PilotHud", p);
            // The ground check sits 1 below the centre, at the foot of the 1 by 2 capsule, which
            // reaches down to y -1.
            Set(p.AddComponent<PilotControlLogic>(), "ammo", round, "jumpVelocity", 10f, "accuracy", 2f, "speed", 6f, "weaponDamage", 10f,
                "shotPoint", Go("ShotPoint", p, true, null, null, 0.7f, 0.3f).transform, "leftHandDirector", Go("LeftHand", p).transform,
                "rightHandDirector", Go("RightHand", p).transform, "targetLayerMask", Mask("ShipLayer", "PilotLayer"), "playerNameText", Label(hud, "PilotName"),
                "layerMask", Mask("Destructible", "Indestructible"), "searchRadius", 15f, "groundCheck", Go("GroundCheck", p, true, null, null, 0, -1f).transform,
                "groundCheckRadius", 0.2f, "slopeCheckDistance", 0.5f, "maxSlopeAngle", 45f, "fullFriction", new PhysicsMaterial2D(),
                "noFriction", new PhysicsMaterial2D(), "hook", hook, "hookShotPoint", Go("HookPoint", p, true, null, null, 0.9f, 0.6f).transform, "climbSpeed", 3f);
            // Pilots have 30 health, against 80 to 200 for the ships.
            Set(p.AddComponent<PlayerHealthLogic>(), "healthMeter", Add<Image>("PilotHealth", hud), "maxHealth", 30f, "impulseTreshold", 12f);
            return p;
        }

        // ---- NetworkPlay ----

        private static void BuildNetworkPlay()
        {
            EventSys();
            var prefabs = Go("Prefabs", null, false);
            // Built before the level, so the background's LateUpdate sees this frame's camera move.
            var mainCam = Go("MainCamera", null, true, "MainCamera").AddComponent<CinemachineBrain>().gameObject.AddComponent<Camera>();
            var level = BuildLevel();
            // Stored in NetExplosion for peer blast, then given to the round and the weapons.
            NetExplosion = Explosion(prefabs, true);
            var round = Round(prefabs, true, NetExplosion);
            var weapons = Weapons(prefabs, true, NetExplosion);
            // Only two ships and no pilot; stored for the ship select menu and the peer's spawn.
            NetShips = new[]
            {
                Ship(prefabs, true, "Scout", 14, 18, 4, 1.2f, 80, 8, 0.15f, 3, 80, "MachineGun", 2, false, round, weapons, null),
                Ship(prefabs, true, "Brawler", 10, 14, 2.5f, 0.8f, 120, 6, 0.5f, 12, 100, "Shotgun", 3, true, round, weapons, null),
            };

            var nm = Add<NetworkManager>("NetworkManager");
            // The AudioListener sits on the NetworkManager object rather than on the camera.
            nm.gameObject.AddComponent<AudioListener>();
            var mmm = Add<NetworkMainMenuManager>("NetworkMainMenuManager");
            var ngc = Go("NetworkGameController");
            // The game controller and the level manager each carry a NetworkObject.
            ngc.AddComponent<NetworkObject>();
            var gc = ngc.AddComponent<NetworkGameController>();
            var nlm = Add<NetworkLevelManager>("NetworkLevelManager");
            nlm.gameObject.AddComponent<NetworkObject>();
            Set(nlm, "stampTexturePath", StampPath, "destructibleLevel", level);
            // The notification label is a root object with no parent.
            Set(Add<NetworkNotificationManager>("NetworkNotificationManager"), "notificationText", Label(null, "NotificationText"));

            var menu = Go("Menu");
            var startMenu = Go("StartMenu", menu);
            var roomSelect = Go("RoomSelect", menu);
            // One black screen, inactive at start, shared by the NetworkManager and the game
            // controller.
            var black = Add<Image>("NetBlackScreen", null, false);
            var entry = Btn(prefabs, "RoomEntry");
            Label(entry.gameObject, "RoomLabel");
            // The room entry's click goes to RoomListObject.JoinRoom through a persistent listener
            // rather than AddListener, so the listener belongs to the button's serialised event
            // when the entry is copied.
            EngineHost.AddPersistentListener(entry.onClick, entry.gameObject.AddComponent<RoomListObject>(), "JoinRoom");
            Set(nm, "menu", menu, "startMenu", startMenu, "roomSelect", roomSelect, "startSpecialWeapon", weapons[0],
                "playerNameInputField", Field(startMenu, "PlayerName"), "roomNameInputField", Field(startMenu, "RoomName"),
                "createRoomBtn", Btn(startMenu, "CreateRoom", nm.CreateRoom).gameObject, "gameController", gc, "mainMenu", mmm, "levelManager", nlm,
                "blackScreen", black, "roomPrefab", entry.gameObject, "roomListTransform", Go("RoomList").transform);
            Btn(startMenu, "JoinRandomRoom", nm.JoinRandomRoom);
            Btn(startMenu, "NetworkBack", mmm.MainMenu);

            var select = Go("ShipSelect", menu);
            var pause = Go("NetPausePanel", null, false);
            // Resume reopens the menu through OpenMenu and is handed over as pauseMainBtn.
            var resume = Btn(pause, "NetResume", mmm.OpenMenu);
            Btn(pause, "ExitRoom", mmm.ExitRoom);
            Btn(pause, "NetMainMenu", mmm.MainMenu);
            Btn(pause, "NetAudio", mmm.AudioSettings);
            Set(mmm, "buttonPrefab", ShipButton(prefabs), "buttonPanel", Go("NetShipButtons", select).transform, "playerCharacters", NetShips,
                "titleText", Label(select, "ShipTitle"), "description", Label(select, "ShipDescription"), "turretType", Label(select, "NetTurret"),
                "pauseMenu", pause, "pauseMainBtn", resume.gameObject, "mainMenu", menu);
            // e.g. the Netspeed slider is set as speedSlider.
            foreach (string stat in Stats) Set(mmm, stat + "Slider", Sld(select, "Net" + stat));

            var board = Go("ScoreboardPanel", null, false);
            // The score row prefab's two texts are public fields, so they are assigned directly
            // instead of through Set.
            var row = Add<Scoreboard>("ScoreRow", prefabs);
            row.playerName = Label(row.gameObject, "RowName");
            row.score = Label(row.gameObject, "RowScore");
            var countdown = Go("CountdownUI", null, false);
            // The controller's virtual camera is created inline, on an object that also has a
            // CameraHandler.
            Set(gc, "startSpecialWeapon", weapons[0], "explosionPrefab", NetExplosion, "scoreboardPanel", board, "scoreboardHolder", Go("ScoreboardHolder", board).transform,
                "scorePanelPrefab", row.gameObject, "blackScreen", black, "countDownText", Label(countdown, "CountdownText"), "countDownUI", countdown,
                "virtualCamera", Add<CameraHandler>("NetVirtualCamera").gameObject.AddComponent<CinemachineCamera>(),
                "mainCam", mainCam, "mainMenu", mmm, "nm", nm, "levelManager", nlm);

            // Same spot as the local zone, but with an 8 by 4 trigger, its own NetworkObject and a
            // weapon picker built from the network weapons.
            var zone = Go("NetHealingZone", null, true, null, null, 70, -24);
            var trigger = zone.AddComponent<BoxCollider2D>();
            trigger.size = new Vector2(8, 4);
            trigger.isTrigger = true;
            zone.AddComponent<NetworkObject>();
            // The picker HUD starts inactive; its icon holder is made by the constructor with a
            // RectTransform, so Find's named fallback doesn't record it.
            var hud = Go("ZoneWeaponSelect", zone, false);
            var holder = new GameObject("ZoneWeaponIcons", typeof(RectTransform));
            holder.transform.SetParent(hud.transform, false);
            Set(zone.AddComponent<NetZone>(), "light2D", Add<Light2D>("NetZoneLight", zone), "particles", Add<ParticleSystem>("NetZoneParticles", zone),
                "weapons", weapons, "visualHolder", holder.transform, "weaponSelectHud", hud);

            var spark = Go("Spark", prefabs);
            spark.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            // The pool starts with two Sparks, and Spark is the only pooled prefab type.
            Add<PrefabPool>("PrefabPool").prefabTypes = new List<PrefabPool.PrefabType> { new PrefabPool.PrefabType { prefab = spark, initialPoolSize = 2 } };
        }
    }
}
