// The game's two scenes, built in code the way the Unity scenes hold them: objects, components,
// inspector values and inspector-wired listeners. No game logic lives here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace GarleZa.Play
{
    /// <summary>
    /// Sets up project-level rendering state, registers two scene builders and starts the host;
    /// each builder creates GameObjects, adds components and fills their fields and listeners
    /// directly. Boot must run first, since it creates the renderer data that every settings panel
    /// copies. Within a builder, order matters: later steps find children by name, read positions
    /// of objects already placed, and hand earlier objects to later components. One centre-line,
    /// sampled once from the loop geometry, feeds the waypoints, the AI race line and the minimap
    /// bounds.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Null until Boot runs; SettingsPanel copies it into each settings controller.
        /// </summary>
        public static UniversalRendererData RendererData { get; private set; }

        // What the project settings and build settings hold, then the first scene.
        public static void Boot(string firstScene)
        {
            var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            // Profile builds a fresh profile on each call, so this one and the scene's Global
            // Volume profile are separate instances.
            asset.volumeProfile = Scenes.Profile();
            GraphicsSettings.defaultRenderPipeline = asset;
            // Created before Host.Start, because SettingsPanel reads it whenever a scene builder
            // runs.
            RendererData = ScriptableObject.CreateInstance<UniversalRendererData>();
            RendererData.rendererFeatures.Add(ScriptableObject.CreateInstance<ScreenSpaceReflectionRendererFeature>());
            // firstScene, "SampleScene" by default, is expected to match one of these registered
            // names.
            Host.RegisterScene("SampleScene", Scenes.SampleScene);
            Host.RegisterScene("MainMenu", Scenes.MainMenu);
            // The assembly holding GarleZaPreRaceMenu is the one passed as the game's scripts.
            Host.Start(typeof(GarleZaPreRaceMenu).Assembly, firstScene);
        }
    }

    /// <summary>
    /// Scene builders and the small helpers they share. Each builder places objects in world space
    /// and wires component fields as a scene file would.
    /// </summary>
    public static class Scenes
    {
        // The stadium loop: two 200 m straights joined by 60 m half circles, driven anticlockwise
        // seen from above, starting along +x on the z = -60 straight.
        const float HalfStraight = 100f, Radius = 60f;
        const float CarHeight = 0.78f;

        /// <summary>
        /// Builds the race scene in sections. Some wiring depends on earlier sections, such as the
        /// HUD elements handed to the player car and the waypoints handed to the AI track.
        /// </summary>
        public static void SampleScene()
        {
            Light sun = Make("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            Volume globalVolume = Make("Global Volume").AddComponent<Volume>();
            globalVolume.profile = Profile();

            // ---- the track ----
            Transform track = Make("Spa-Francorchamps Track").transform;
            // A 1 m box centred at y = -0.5 puts the ground's top at y = 0. Its 500 × 400 area
            // covers the loop's ±160 × ±60 extent.
            Make("Ground", track, new Vector3(0f, -0.5f, 0f)).AddComponent<BoxCollider>().size = new Vector3(500f, 1f, 400f);
            Transform waypoints = Make("Waypoints", track).transform;
            // Loop(10) gives 78 points, at s = 0 to 770. Their names run "Waypoint 00" to
            // "Waypoint 77", and child order follows the points.
            Vector3[] line = Loop(10f);
            for (int i = 0; i < line.Length; i++)
                Make("Waypoint " + i.ToString("00"), waypoints, line[i]);
            // The trigger sits at x = -40 on the south straight and spans z -72 to -48. All cars
            // start behind it, between x = -60 and -108, facing +x.
            BoxCollider startFinish = Make("Start Finish Line", track, new Vector3(-40f, 1f, -60f)).AddComponent<BoxCollider>();
            startFinish.size = new Vector3(1f, 2f, 24f);
            startFinish.isTrigger = true;
            Transform nurb = Make("nurb", track).transform;
            // Returned so the rumble strip manager can use it as its reference strip.
            Transform referenceKerb = Kerb("Kerb Straight", nurb, new Vector3(70f, 0.075f, -62.75f), new Vector3(2f, 0.15f, 3.5f), "nur_inf08_d_tga1.0_red");
            // x = ±(100 + 60 + 6) = ±166, 6 m beyond the arcs' outermost point.
            Kerb("Kerb Corner East", nurb, new Vector3(HalfStraight + Radius + 6f, 0.075f, 0f), new Vector3(2f, 0.15f, 12f), "nur_inf08_d_tga1.0_red");
            Kerb("Kerb Corner West", nurb, new Vector3(-HalfStraight - Radius - 6f, 0.075f, 0f), new Vector3(2f, 0.15f, 12f), "nur_inf08_d_tga1.0_red");
            Make("Pit Wall", nurb, new Vector3(0f, 0.5f, -75f)).AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material("concrete_wall") };
            // Centred at y = -0.47 with a 1 m height, the trap's top is 3 cm above the ground.
            GameObject gravel = Make("Gravel Trap", track, new Vector3(-30f, -0.47f, -62.75f));
            gravel.AddComponent<BoxCollider>().size = new Vector3(30f, 1f, 3.5f);

            // ---- the menus; the pause menu comes before the pre-race menu ----
            Transform pauseCanvas = Canvas("Pause Canvas");
            GameObject pausePanel = Panel("Pause Menu", pauseCanvas);
            var pause = Make("Pause Menu Controller").AddComponent<GarleZaPauseMenu>();
            pause.pauseMenu = pausePanel;
            pause.continueButton = Button("Continue Button", pausePanel.transform);
            pause.restartButton = Button("Restart Button", pausePanel.transform);
            pause.exitButton = Button("Main Menu Button", pausePanel.transform);

            // ---- the HUD ----
            Transform hud = Canvas("Race HUD");
            Text speedText = Label("Speed Text", hud, "0");
            Text gearText = Label("Gear Text", hud, "N");
            Text countdown = Label("RaceCountdown", hud, "");
            Image accelBar = Bar("Throttle Bar", hud, new Color(0.1f, 0.9f, 0.2f, 1f));
            Image brakeBar = Bar("Brake Bar", hud, new Color(0.9f, 0.1f, 0.1f, 1f));
            Transform rpm = Ui("RPM Segments", hud).transform;
            for (int i = 0; i < 10; i++)
                Ui("RPM Segment " + i, rpm, typeof(Image)).GetComponent<Image>().color = i < 7 ? Color.white : new Color(1f, 0.3f, 0.1f, 1f);
            Image map = Ui("Minimap", hud, typeof(Image)).GetComponent<Image>();
            map.rectTransform.sizeDelta = new Vector2(200f, 200f);
            RectTransform playerDot = Ui("Player Marker", map.transform, typeof(Image)).GetComponent<RectTransform>();
            playerDot.sizeDelta = new Vector2(10f, 10f);
            // The array order matters: indices 0 to 4 are assigned to the player's throttle,
            // reverse, right, left and handbrake fields below.
            GameObject[] touch = { Ui("Throttle Button", hud, typeof(Image)), Ui("Reverse Button", hud, typeof(Image)),
                Ui("Turn Right Button", hud, typeof(Image)), Ui("Turn Left Button", hud, typeof(Image)), Ui("Handbrake Button", hud, typeof(Image)) };
            Button raceLineReset = Button("Race Line Reset Button", hud);
            Button trackMapReset = Button("Track Map Reset Button", hud);

            // ---- the player car, with its camera rig ----
            var player = Car("Player Car", new Vector3(-60f, CarHeight, -62.5f), true);
            player.useUI = true;
            player.carSpeedText = speedText;
            player.gearText = gearText;
            player.countdownText = countdown;
            player.accelBar = accelBar;
            player.brakeBar = brakeBar;
            player.rpmSegments = rpm;
            player.throttleButton = touch[0];
            player.reverseButton = touch[1];
            player.turnRightButton = touch[2];
            player.turnLeftButton = touch[3];
            player.handbrakeButton = touch[4];
            Transform car = player.transform;
            // CameraAt takes local coordinates, so this camera rides 1.6 m above and 5.5 m behind
            // the car.
            Camera mainCamera = CameraAt("Main Camera", car, new Vector3(0f, 1.6f, -5.5f), Quaternion.Euler(8f, 0f, 0f));
            mainCamera.tag = "MainCamera";
            mainCamera.gameObject.AddComponent<GarleZaCameraController>();
            Camera firstPerson = CameraAt("First Person Camera", car, new Vector3(-0.35f, 0.75f, -0.1f), Quaternion.identity);
            Camera lookBack = CameraAt("Look Back Camera", car, new Vector3(0f, 1.2f, 1.5f), Quaternion.Euler(5f, 180f, 0f));
            // Off until the switcher, held with the race, picks a view.
            firstPerson.gameObject.SetActive(false);
            lookBack.gameObject.SetActive(false);
            var switcher = Make("Camera Switcher").AddComponent<GarleZaCameraSwitcher>();
            switcher.thirdPersonCamera = mainCamera;
            switcher.firstPersonCamera = firstPerson;
            switcher.lookBackCamera = lookBack;
            // With no parent, the local position is the world position.
            Camera trackCamera = CameraAt("Track Camera", null, new Vector3(-40f, 12f, -90f), Quaternion.Euler(20f, -30f, 0f));
            trackCamera.gameObject.AddComponent<DisableMotionBlurForCamera>();
            var surface = player.gameObject.AddComponent<VehicleSurfaceEffects>();
            surface.rumbleStripsRoot = nurb.gameObject;
            surface.gravelRoot = gravel;
            surface.gravelLoopClip = Clip("gravel_loop");
            surface.rumbleStripClip = Clip("rumble_loop");
            // car.Find resolves "Body" and the "Wheel" children that Car has already created under
            // the car.
            surface.visualShakeTarget = car.Find("Body");
            var wheelGenerator = player.gameObject.AddComponent<AutoWheelColliderGenerator>();
            wheelGenerator.carRoot = car;
            wheelGenerator.frontLeftWheel = car.Find("Wheel FL");
            wheelGenerator.frontRightWheel = car.Find("Wheel FR");
            wheelGenerator.rearLeftWheel = car.Find("Wheel RL");
            wheelGenerator.rearRightWheel = car.Find("Wheel RR");
            // Runs after the wheels exist, since it reads each wheel's world position.
            GeneratedWheelColliders(car);

            // ---- the AI: the controller before its cars ----
            RaceLineData raceLine = ScriptableObject.CreateInstance<RaceLineData>();
            raceLine.trackName = "Spa-Francorchamps";
            // Each point's forward aims at the next one, and the modulo wraps the last point (s =
            // 770) back to point 0.
            raceLine.points = line.Select((p, i) => new RaceLineData.RacePoint { position = p, forward = (line[(i + 1) % line.Length] - p).normalized }).ToArray();
            var ai = Make("AI Controller").AddComponent<AIController>();
            ai.raceLine = raceLine;
            // The AI cars line up 12 m apart behind the player, alternating between z = -60 and z
            // = -57.5.
            ai.aiCar01 = Car("AI Car 01", new Vector3(-72f, CarHeight, -60f), false).transform;
            ai.aiCar02 = Car("AI Car 02", new Vector3(-84f, CarHeight, -57.5f), false).transform;
            ai.aiCar03 = Car("AI Car 03", new Vector3(-96f, CarHeight, -60f), false).transform;
            var raceTrack = Make("AI Race Track").AddComponent<AIRaceTrack>();
            // The waypoint transforms in child order, "Waypoint 00" first.
            raceTrack.linePoints = Enumerable.Range(0, waypoints.childCount).Select(waypoints.GetChild).ToList();
            var single = Car("AI Racing Car", new Vector3(-108f, CarHeight, -62.5f), false);
            single.gameObject.AddComponent<AIRacingDriver>().track = raceTrack;
            var aiSound = Make("AI Sound Manager").AddComponent<AISoundManager>();
            aiSound.playerCar = car;
            aiSound.aiCar01 = ai.aiCar01;
            aiSound.aiCar02 = ai.aiCar02;
            aiSound.aiCar03 = ai.aiCar03;
            aiSound.aiCar04 = single.transform;

            Make("Race Controller").AddComponent<GarleZaRaceController>().startFinishTrigger = startFinish;

            var minimap = Make("Minimap Controller").AddComponent<MinimapController>();
            minimap.trackData = MapData(line);
            minimap.playerCar = car;
            minimap.mapImage = map;
            minimap.playerMarker = playerDot;

            // ---- the pre-race menu and the settings panel ----
            Transform menuCanvas = Canvas("Pre-Race Menu Canvas");
            GameObject menuRoot = Panel("Pre-Race Menu Root", menuCanvas);
            GarleZaSettingsController settings = SettingsPanel();
            var preRace = Make("Pre-Race Menu").AddComponent<GarleZaPreRaceMenu>();
            preRace.menuRoot = menuRoot;
            preRace.menuCanvasGroup = menuRoot.AddComponent<CanvasGroup>();
            preRace.preRaceMenuCanvas = menuCanvas.GetComponent<Canvas>();
            preRace.startButton = Button("Start Button", menuRoot.transform);
            preRace.settingsButton = Button("Settings Button", menuRoot.transform);
            // The listener is added here, as in the inspector, not by the pre-race menu itself.
            preRace.settingsButton.onClick.AddListener(settings.OpenSettings);
            preRace.exitButton = Button("Exit Button", menuRoot.transform);
            preRace.raceHUDCanvas = hud.GetComponent<Canvas>();
            preRace.trackCamera = trackCamera;
            preRace.playerCamera = mainCamera;
            preRace.gameplayObjects.AddRange(new[] { ai.aiCar01.gameObject, ai.aiCar02.gameObject, ai.aiCar03.gameObject, single.gameObject });
            preRace.gameplayComponents.AddRange(new Behaviour[] { player, pause, aiSound, minimap, switcher });
            preRace.menuMusic = Make("Menu Music").AddComponent<AudioSource>();
            preRace.menuMusic.clip = Clip("menu_music");
            // With playOnAwake off, the music stays silent until a script plays it.
            preRace.menuMusic.playOnAwake = false;

            // ---- tools and look ----
            var raceLineMaker = Make("Race Line Maker").AddComponent<RaceLineMaker>();
            raceLineMaker.playerCar = car;
            raceLineMaker.track = track;
            raceLineMaker.resetButton = raceLineReset;
            var trackMap = Make("Track Map Generator").AddComponent<TrackMapGenerator>();
            trackMap.playerCar = car;
            trackMap.track = track;
            trackMap.resetButton = trackMapReset;
            var rumble = Make("Rumble Strip Manager").AddComponent<RumbleStripSoundManager>();
            rumble.nurbRoot = nurb;
            rumble.referenceRumbleStrip = referenceKerb;
            rumble.playerCar = car;
            rumble.rumbleSound = Clip("rumble");
            rumble.audioSource = rumble.gameObject.AddComponent<AudioSource>();
            rumble.audioSource.playOnAwake = false;
            Make("Visual Enhancer").AddComponent<GarleZaVisualEnhancer>();
        }

        /// <summary>
        /// Builds the main menu: a camera, the leaderboard and account panel, the shared settings
        /// panel, an exit button and a dropdown sample wired to its private fields.
        /// </summary>
        public static void MainMenu()
        {
            Camera camera = CameraAt("Main Camera", null, new Vector3(0f, 1f, -10f), Quaternion.identity);
            camera.tag = "MainCamera";
            Make("Leaderboard Service").AddComponent<LeaderboardService>();
            Transform canvas = Canvas("Main Menu Canvas");
            var leaderboard = Make("Leaderboard UI").AddComponent<LeaderboardUI>();
            leaderboard.createAccountPanel = Panel("Create Account Panel", canvas);
            leaderboard.createAccountPanel.SetActive(false);
            GarleZaSettingsController settings = SettingsPanel();
            Button("Open Settings Button", canvas).onClick.AddListener(settings.OpenSettings);
            var exit = Make("Game Exit").AddComponent<GameExit>();
            Button("Exit Button", canvas).onClick.AddListener(exit.ExitGame);

            var sample = Make("Dropdown Sample").AddComponent<DropdownSample>();
            TMP_Dropdown without = Ui("Dropdown", canvas, typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
            TMP_Dropdown with = Ui("Dropdown With Placeholder", canvas, typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
            // Starts at -1, no option chosen, while the dropdown without a placeholder keeps its
            // default value.
            with.value = -1;
            // The field names must match the private fields exactly. Otherwise GetField returns
            // null, and SetSerialized throws on SetValue.
            SetSerialized(sample, "text", Ui("Dropdown Result", canvas, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            SetSerialized(sample, "dropdownWithoutPlaceholder", without);
            SetSerialized(sample, "dropdownWithPlaceholder", with);
            Button("Show Selection Button", canvas).onClick.AddListener(sample.OnButtonClick);
        }

        /// <summary>
        /// Called by both scenes; each call makes its own canvas, panel and controller.
        /// </summary>
        static GarleZaSettingsController SettingsPanel()
        {
            Transform canvas = Canvas("Settings Canvas");
            GameObject panel = Panel("Settings Panel", canvas);
            var settings = Make("Settings Controller").AddComponent<GarleZaSettingsController>();
            settings.settingsPanel = panel;
            settings.closeButton = Button("Close Button", panel.transform);
            settings.ssrToggle = Ui("SSR Toggle", panel.transform, typeof(Toggle)).GetComponent<Toggle>();
            settings.antiAliasingToggle = Ui("Anti-Aliasing Toggle", panel.transform, typeof(Toggle)).GetComponent<Toggle>();
            settings.shadowsToggle = Ui("Shadows Toggle", panel.transform, typeof(Toggle)).GetComponent<Toggle>();
            settings.performanceModeToggle = Ui("Performance Mode Toggle", panel.transform, typeof(Toggle)).GetComponent<Toggle>();
            settings.resolutionDropdown = Ui("Resolution Dropdown", panel.transform, typeof(Dropdown)).GetComponent<Dropdown>();
            // The caption is a child of the dropdown, not of the panel.
            settings.resolutionCaption = Label("Resolution Caption", settings.resolutionDropdown.transform, "");
            // Reads Game.RendererData, so Boot must have run before any scene builds this panel.
            settings.ssrRendererDataTargets = new[] { Game.RendererData };
            return settings;
        }

        // A volume profile as the project authors them: reflections, volumetrics and depth of field.
        internal static VolumeProfile Profile()
        {
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<ScreenSpaceReflectionVolumeSettings>();
            profile.Add<VolumetricFogVolumeComponent>();
            profile.Add<VolumetricClouds>();
            // Fully qualified to name the Universal pipeline's DepthOfField.
            profile.Add<UnityEngine.Rendering.Universal.DepthOfField>();
            return profile;
        }

        /// <summary>
        /// Builds one car; every car gets a body, wheels, a controller and an engine source. Only
        /// the player car goes on to get the sounds, effects, lights and steering wheel.
        /// </summary>
        static PrometeoCarController_Realistic_final_v2 Car(string name, Vector3 position, bool player)
        {
            GameObject go = Make(name, null, position);
            // A yaw of 90° points the car's forward at +x, the driving direction on the start
            // straight. It is set before any TransformPoint below, so local offsets follow this
            // rotation.
            go.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            go.AddComponent<Rigidbody>().mass = 1200f;
            BoxCollider chassis = go.AddComponent<BoxCollider>();
            chassis.center = new Vector3(0f, -0.13f, 0f);
            chassis.size = new Vector3(1.8f, 1.1f, 4f);
            Transform body = Make("Body", go.transform).transform;
            Mesh(body.gameObject, new Vector3(1.7f, 0.9f, 4f));
            var controller = go.AddComponent<PrometeoCarController_Realistic_final_v2>();
            controller.bodyMassCenter = new Vector3(0f, -0.3f, 0f);
            // Wheels sit ±0.81 m to the side, 0.44 m down, and 1.28 m ahead or behind in the car's
            // own frame.
            controller.frontLeftMesh = Wheel("Wheel FL", go.transform, new Vector3(-0.81f, -0.44f, 1.28f));
            controller.frontRightMesh = Wheel("Wheel FR", go.transform, new Vector3(0.81f, -0.44f, 1.28f));
            controller.rearLeftMesh = Wheel("Wheel RL", go.transform, new Vector3(-0.81f, -0.44f, -1.28f));
            controller.rearRightMesh = Wheel("Wheel RR", go.transform, new Vector3(0.81f, -0.44f, -1.28f));
            AudioSource engine = Sound("Engine Sound", go.transform, "engine_loop");
            if (!player)
            {
                // An AI car's engine loop plays by itself; the AI sound manager sets its volume.
                engine.playOnAwake = engine.loop = true;
                return controller;
            }
            controller.useSounds = true;
            controller.carEngineSound = engine;
            controller.tireScreechSound = Sound("Tire Screech Sound", go.transform, "tire_screech");
            controller.countdownAudioSource = Sound("Countdown Sound", go.transform, null);
            controller.countdownBeepSound = Clip("countdown_beep");
            controller.countdownStartSound = Clip("countdown_start");
            controller.exhaustBackfireClip = Clip("exhaust_backfire");
            controller.useEffects = true;
            // Make takes a world position, so each local offset is converted through the
            // already-rotated car transform.
            controller.RLWParticleSystem = Make("Rear Left Smoke", go.transform, go.transform.TransformPoint(new Vector3(-0.81f, -0.78f, -1.28f))).AddComponent<ParticleSystem>();
            controller.RRWParticleSystem = Make("Rear Right Smoke", go.transform, go.transform.TransformPoint(new Vector3(0.81f, -0.78f, -1.28f))).AddComponent<ParticleSystem>();
            controller.RLWTireSkid = Make("Rear Left Skid", go.transform, go.transform.TransformPoint(new Vector3(-0.81f, -0.78f, -1.28f))).AddComponent<TrailRenderer>();
            controller.RRWTireSkid = Make("Rear Right Skid", go.transform, go.transform.TransformPoint(new Vector3(0.81f, -0.78f, -1.28f))).AddComponent<TrailRenderer>();
            controller.headlightPlaceholder = Lamps("Headlights", go.transform, 2f);
            controller.rearLightPlaceholder = Lamps("Rear Lights", go.transform, -2f);
            controller.steeringWheel = Make("Steering Wheel", go.transform, go.transform.TransformPoint(new Vector3(-0.35f, 0.35f, 0.3f))).transform;
            Mesh(controller.steeringWheel.gameObject, new Vector3(0.38f, 0.38f, 0.05f));
            return controller;
        }

        static GameObject Wheel(string name, Transform car, Vector3 local)
        {
            // The local offset is turned into a world position, and the rotation then matches the
            // car.
            GameObject wheel = Make(name, car, car.TransformPoint(local));
            wheel.transform.rotation = car.rotation;
            // The mesh is 0.68 m across, twice the 0.34 m WheelCollider radius set in
            // GeneratedWheelColliders.
            Mesh(wheel, new Vector3(0.25f, 0.68f, 0.68f));
            return wheel;
        }

        // The WheelColliders the editor tool generated and the scene saved.
        static void GeneratedWheelColliders(Transform car)
        {
            Transform parent = Make("WheelColliders", car).transform;
            foreach (string corner in new[] { "FL", "FR", "RL", "RR" })
            {
                // The Wheel children must already exist: car.Find would return null and the
                // position read would throw.
                Transform wheel = car.Find("Wheel " + corner);
                GameObject go = Make("WheelCollider_" + corner, parent, wheel.position);
                go.transform.rotation = car.rotation;
                go.AddComponent<WheelCollider>().radius = 0.34f;
            }
        }

        static Transform Lamps(string name, Transform car, float z)
        {
            // The root sits z metres along the car's forward, 2 for the headlights and -2 for the
            // rear lights, with two spot lamps at ±0.6 m across it.
            Transform root = Make(name, car, car.TransformPoint(new Vector3(0f, 0f, z))).transform;
            foreach (float x in new[] { -0.6f, 0.6f })
            {
                GameObject lamp = Make(name + (x < 0f ? " Left" : " Right"), root, root.TransformPoint(new Vector3(x, 0f, 0f)));
                lamp.AddComponent<Light>().type = LightType.Spot;
                lamp.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material("lamp_glass") };
            }
            return root;
        }

        static Transform Kerb(string name, Transform parent, Vector3 position, Vector3 size, string material)
        {
            GameObject kerb = Make(name, parent, position);
            kerb.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(material) };
            // The collider shares the same box mesh as the MeshFilter that Mesh adds.
            kerb.AddComponent<MeshCollider>().sharedMesh = Mesh(kerb, size);
            return kerb.transform;
        }

        static TrackMapData MapData(Vector3[] line)
        {
            var data = ScriptableObject.CreateInstance<TrackMapData>();
            // The bounds come from the sampled points, not the ideal loop. The 10 m spacing misses
            // the arcs' tips, so x spans about -159.9 to 159.9, while z is exactly -60 to 60.
            data.minX = line.Min(p => p.x);
            data.maxX = line.Max(p => p.x);
            data.minZ = line.Min(p => p.z);
            data.maxZ = line.Max(p => p.z);
            data.mapResolution = 1024;
            data.mapPadding = 0.08f;
            data.recordedPoints = line;
            return data;
        }

        // Points every `spacing` metres round the loop, anticlockwise from the start of the south
        // straight.
        static Vector3[] Loop(float spacing)
        {
            var points = new List<Vector3>();
            // 4·100 + 2π·60 ≈ 776.99 m.
            float length = 4f * HalfStraight + 2f * Mathf.PI * Radius;
            // The 1 cm margin keeps a point from landing on or just before s = length, where it
            // would duplicate point 0 whenever the length is a multiple of the spacing.
            for (float s = 0f; s < length - 0.01f; s += spacing)
                points.Add(LoopPoint(s));
            return points.ToArray();
        }

        /// <summary>
        /// Maps a distance along the loop to a point in four pieces. The south straight runs at z =
        /// -60 from x = -100 to 100, and the east arc is centred on (100, 0). The north straight
        /// runs at z = 60 back to x = -100, and the west arc is centred on (-100, 0). For example,
        /// s = 294.25 gives 94.25 m into the east arc, angle π/2, which is (160, 0, 0).
        /// </summary>
        static Vector3 LoopPoint(float s)
        {
            float straight = 2f * HalfStraight, arc = Mathf.PI * Radius;
            if (s < straight)
                return new Vector3(-HalfStraight + s, 0f, -Radius);
            s -= straight;
            if (s < arc)
                return new Vector3(HalfStraight + Radius * Mathf.Sin(s / Radius), 0f, -Radius * Mathf.Cos(s / Radius));
            s -= arc;
            if (s < straight)
                return new Vector3(HalfStraight - s, 0f, Radius);
            s -= straight;
            return new Vector3(-HalfStraight - Radius * Mathf.Sin(s / Radius), 0f, Radius * Mathf.Cos(s / Radius));
        }

        // ---- small builders ----

        // At the parent's origin unless a world position is given.
        static GameObject Make(string name, Transform parent = null, Vector3? position = null)
        {
            var go = new GameObject(name);
            // Parenting without keeping world position leaves the object at the parent's origin; a
            // given position is then applied in world space.
            go.transform.SetParent(parent, false);
            if (position.HasValue)
                go.transform.position = position.Value;
            return go;
        }

        static Mesh Mesh(GameObject go, Vector3 size)
        {
            var mesh = new Mesh();
            Vector3 h = size * 0.5f;
            // Only the eight corners are set. Bit 0 of the index picks the x sign, bit 1 y and bit
            // 2 z; i = 5 (binary 101) gives (+h.x, -h.y, +h.z).
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            return mesh;
        }

        /// <summary>
        /// Each call makes a new clip with the given name and a length of 2 s.
        /// </summary>
        static AudioClip Clip(string name) => new AudioClip { name = name, length = 2f };

        static AudioSource Sound(string name, Transform parent, string clip)
        {
            // The source is placed at its parent and does not play on awake. A null clip name
            // leaves the source empty, as the countdown source expects.
            AudioSource source = Make(name, parent, parent.position).AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip == null ? null : Clip(clip);
            return source;
        }

        static Camera CameraAt(string name, Transform parent, Vector3 local, Quaternion rotation)
        {
            GameObject go = Make(name, parent);
            // Local to the parent, or world coordinates when there is none.
            go.transform.localPosition = local;
            go.transform.localRotation = rotation;
            Camera camera = go.AddComponent<Camera>();
            // The URP camera data component is added alongside each camera.
            go.AddComponent<UniversalAdditionalCameraData>();
            return camera;
        }

        static GameObject Ui(string name, Transform parent, params Type[] components)
        {
            // RectTransform comes first, so every UI object is laid out as a RectTransform before
            // its other components.
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Canvases are always scene roots.
        /// </summary>
        static Transform Canvas(string name) => Ui(name, null, typeof(Canvas)).transform;
        static GameObject Panel(string name, Transform parent) => Ui(name, parent, typeof(Image));
        static Button Button(string name, Transform parent) => Ui(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();

        static Text Label(string name, Transform parent, string text)
        {
            Text label = Ui(name, parent, typeof(Text)).GetComponent<Text>();
            label.text = text;
            return label;
        }

        static Image Bar(string name, Transform parent, Color color)
        {
            Image bar = Ui(name, parent, typeof(Image)).GetComponent<Image>();
            bar.color = color;
            // Each bar is 24 × 160 units.
            bar.rectTransform.sizeDelta = new Vector2(24f, 160f);
            return bar;
        }

        // What the inspector does for a private [SerializeField] field.
        static void SetSerialized(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
