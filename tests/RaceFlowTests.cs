/*
 * Tests walk the sample scene from its pre-race menu: the audio lock, the Start flag, the
 * countdown and its camera shots, the pause and settings menus, the camera switcher, and the
 * lighting and post-processing set at boot. A last test checks the command runner's error lines.
 * Each test begins with Boot, which gives a fresh engine and prefs file, and StartRace then clicks
 * Start and steps 140 frames through the flag. While the menu shows, Time.timeScale is 0, yet
 * Host.Step and Host.Run still advance frames, so the menu and flag timings are counted in frames.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Harness;

public class RaceFlowTests
{
    [Fact]
    public void PreRaceMenuHoldsTheRaceAndUnlocksAudioOnRequest()
    {
        Boot();

        // Before Start, the menu canvas is up, the race HUD and the AI car are hidden, and only
        // the track camera renders. The player controller and the pause menu are disabled and time
        // is frozen.
        Assert.True(Object("Pre-Race Menu Canvas").activeSelf);
        Assert.False(Object("Race HUD").activeSelf);
        Assert.True(Get<Camera>("Track Camera").enabled);
        Assert.False(Get<Camera>("Main Camera").enabled);
        Assert.False(Object("AI Car 01").activeSelf);
        Assert.False(Get<PrometeoCarController_Realistic_final_v2>("Player Car").enabled);
        Assert.False(Get<GarleZaPauseMenu>("Pause Menu Controller").enabled);
        Assert.Equal(0f, Time.timeScale);
        // The variable holds the countdown source, which stays disabled until the audio is
        // unlocked, while the menu music plays.
        AudioSource engine = Get<AudioSource>("Countdown Sound");
        Assert.False(engine.enabled);
        Assert.True(Get<AudioSource>("Menu Music").isPlaying);

        // A source made after the lock is found by the next scan, on real time.
        AudioSource late = new GameObject("Late Source").AddComponent<AudioSource>();
        Host.Run(0.3f);
        // After 0.3 s of real time, the source made after boot has been disabled as well.
        Assert.False(late.enabled);

        Do("call Pre-Race Menu UnlockRaceAudio");
        // Unlocking enables the locked countdown source and the late one. Time stays frozen and
        // the AI car stays hidden, so unlocking does not start the race.
        Assert.True(Logged("GarleZa: RACE AUDIO UNLOCKED!"));
        Assert.True(engine.enabled);
        Assert.True(late.enabled);
        Assert.Equal(0f, Time.timeScale);
        Assert.False(Object("AI Car 01").activeSelf);
    }

    [Fact]
    public void StartWavesTheFlagThenReleasesTheRaceOnce()
    {
        Boot();
        Do("click Start Button");

        // The click disables the button, stops the music and puts up the flag overlay at once.
        Assert.False(Get<Button>("Start Button").interactable);
        Assert.False(Get<AudioSource>("Menu Music").isPlaying);
        Assert.NotNull(GameObject.Find("Checkered Flag Screen Overlay"));
        CanvasGroup menu = Get<CanvasGroup>("Pre-Race Menu Root");
        Host.Step(30);
        // Counting frames after the click: at 30 the menu is still fully opaque and time is
        // frozen, at 70 it has faded to zero with the flag still shown, and at 140 the flag is
        // gone and the race is released.
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(1f, menu.alpha);
        Host.Step(40);
        Assert.Equal(0f, menu.alpha);
        Assert.NotNull(GameObject.Find("Checkered Flag Screen Overlay"));
        Host.Step(70);

        Assert.Null(GameObject.Find("Checkered Flag Screen Overlay"));
        Assert.True(Logged("GarleZa: Checkered flag waved. Race start released."));
        Assert.Equal(1f, Time.timeScale);
        // The release turns on the HUD, the AI car, the player controller and the pause menu, and
        // hands rendering from the track camera to the main camera.
        Assert.True(Object("Race HUD").activeSelf);
        Assert.True(Object("AI Car 01").activeSelf);
        Assert.True(Get<PrometeoCarController_Realistic_final_v2>("Player Car").enabled);
        Assert.True(Get<GarleZaPauseMenu>("Pause Menu Controller").enabled);
        Assert.False(Get<Camera>("Track Camera").enabled);
        Assert.True(Get<Camera>("Main Camera").enabled);
        Assert.True(Get<AudioSource>("Countdown Sound").enabled);

        // A second StartRace call after the release, given another 140 frames, must add no
        // "Checkered flag" log line.
        int released = Host.Log.Count(l => l.StartsWith("GarleZa: Checkered flag"));
        Get<GarleZaPreRaceMenu>("Pre-Race Menu").StartRace();
        Host.Step(140);
        Assert.Equal(released, Host.Log.Count(l => l.StartsWith("GarleZa: Checkered flag")));
    }

    [Fact]
    public void CountdownHoldsThePlayerCarThenFreesIt()
    {
        Boot();
        StartRace();
        Text countdown = Get<Text>("RaceCountdown");
        Rigidbody car = Get<Rigidbody>("Player Car");
        AudioSource beeps = Get<AudioSource>("Countdown Sound");
        var shown = new System.Collections.Generic.List<string>();

        // Over 300 frames, each new text that the visible countdown shows is recorded, and the car
        // body must be kinematic at every one.
        for (int frame = 0; frame < 300; frame++)
        {
            if (countdown.gameObject.activeInHierarchy && (shown.Count == 0 || shown[^1] != countdown.text))
            {
                shown.Add(countdown.text);
                Assert.True(car.isKinematic);
            }
            Host.Step();
        }

        // There are four texts and four one-shots, three beeps and then the start sound. After
        // them the countdown hides and the body is dynamic again.
        Assert.Equal(new[] { "3", "2", "1", "START!" }, shown);
        Assert.False(countdown.gameObject.activeSelf);
        Assert.False(car.isKinematic);
        Assert.Equal(new[] { "countdown_beep", "countdown_beep", "countdown_beep", "countdown_start" }, beeps.oneShots.Select(c => c.name));
    }

    [Fact]
    public void CountdownMovesTheCameraToItsShotsAndBack()
    {
        Boot();
        StartRace();
        Transform camera = Get<Transform>("Main Camera");
        // The camera's own local offset behind the car, which it must return to after the shots.
        Vector3 own = new Vector3(0f, 1.6f, -5.5f);

        Host.Run(0.9f);
        Assert.True(Logged("[GarleZa v1.3] 3 detected -> FRONT camera."));
        // At 0.9 s the front shot is within 1.5 of its spot. One second later the rear shot puts
        // the camera at an x above 1. After 2.5 s more, 4.4 s in all, the camera is back within
        // 0.2 of its own offset.
        Assert.True(Vector3.Distance(camera.localPosition, new Vector3(-1.8f, 1.85f, 5f)) < 1.5f);
        Host.Run(1f);
        Assert.True(Logged("[GarleZa v1.3] 2 detected -> REAR camera."));
        Assert.True(camera.localPosition.x > 1f);
        Host.Run(2.5f);
        Assert.True(Logged("[GarleZa v1.3] 1 detected -> RETURNING."));
        Assert.True(Logged("[GarleZa v1.3] Original camera restored."));
        Assert.True(Vector3.Distance(camera.localPosition, own) < 0.2f);
    }

    [Fact]
    public void PauseMenuPausesResumesRestartsAndExits()
    {
        Boot();
        StartRace();
        // Return pauses the race and shows the menu, and Continue restores a time scale of 1 and
        // hides it.
        Do("press Return");
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Object("Pause Menu").activeSelf);
        Do("click Continue Button");
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Object("Pause Menu").activeSelf);

        Do("press Return", "click Restart Button");
        // Restart reloads the scene. Two frames let the load finish, after which the pre-race menu
        // takes input again.
        Host.Step(2);
        Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        Assert.True(Get<CanvasGroup>("Pre-Race Menu Root").interactable);

        StartRace();
        // After a second start, the main menu button loads MainMenu within one frame and leaves
        // time running at 1.
        Do("press Return", "click Main Menu Button");
        Host.Step();
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void PreRaceSettingsOpenAndCloseAndExitGoesToTheMainMenu()
    {
        Boot();
        // Settings opens its panel with a log line and Close hides it. Exit then loads MainMenu
        // with time at 1.
        Do("click Settings Button");
        Assert.True(Logged("GarleZa Settings opened."));
        Assert.True(Object("Settings Panel").activeSelf);
        Do("click Close Button");
        Assert.False(Object("Settings Panel").activeSelf);

        Do("click Exit Button");
        Host.Step();
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void CameraSwitcherCyclesViewsAndLooksBackWhileQIsHeld()
    {
        Boot();
        GameObject third = Object("Main Camera"), first = Object("First Person Camera"), back = Object("Look Back Camera");
        // Names of the cameras that are enabled, in whatever order FindObjectsByType gives with no
        // sorting.
        string[] Enabled() => UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).Select(c => c.name).ToArray();

        // The views wait for the race: nothing changes in the menu, and the release leaves the third-person view alone.
        Do("press C", "hold Q 0.2", "press C");
        Assert.Equal(new[] { "Track Camera" }, Enabled());
        StartRace();
        // Once the flag releases the race, only the main camera is enabled.
        Assert.Equal(new[] { "Main Camera" }, Enabled());
        Do("press C");
        // C moves from third person to first person, and the next C goes back to third.
        Assert.True(first.activeSelf && !third.activeSelf && !back.activeSelf);
        Do("hold Q 0.2");
        // While Q is held, the look-back camera replaces first person, and one frame after Q is
        // released first person returns.
        Assert.True(back.activeSelf && !first.activeSelf);
        Host.Step();
        Assert.True(first.activeSelf && !back.activeSelf);
        Do("press C");
        Assert.True(third.activeSelf && !first.activeSelf);
        // From third person, C moves to first, and ResetToThirdPerson then turns third person back
        // on and the other two off.
        Do("press C", "call Camera Switcher ResetToThirdPerson");
        Assert.True(third.activeSelf && !first.activeSelf && !back.activeSelf);
    }

    [Fact]
    public void PostProcessingIsTurnedOffOnTheCameraThatAsks()
    {
        Boot();
        // Only the track camera has its post-processing switched off at boot.
        Assert.False(Get<UniversalAdditionalCameraData>("Track Camera").renderPostProcessing);
        Assert.True(Get<UniversalAdditionalCameraData>("Main Camera").renderPostProcessing);

        new GameObject("Bare Camera").AddComponent<DisableMotionBlurForCamera>();
        // An object without UniversalAdditionalCameraData logs the error as soon as the component
        // is added, with no frame stepped.
        Assert.True(Logged("ERROR: UniversalAdditionalCameraData was not found on this camera."));
    }

    [Fact]
    public void VisualEnhancerSetsTheSunAndTheGlobalLook()
    {
        Boot();
        Light sun = Get<Light>("Directional Light");
        // The sun is aimed at Euler (50, -30, 0) within a hundredth of a degree, with an intensity
        // of 1.35 and soft shadows.
        Assert.True(Quaternion.Angle(Quaternion.Euler(50f, -30f, 0f), sun.transform.rotation) < 0.01f);
        Assert.Equal(1.35f, sun.intensity);
        Assert.Equal(LightShadows.Soft, sun.shadows);
        VolumeProfile profile = Get<Volume>("Global Volume").profile;
        // The global profile must carry ACES tonemapping, a bloom intensity of exactly 0.12 with
        // its override on, and film grain that is present but inactive.
        Assert.True(profile.TryGet(out Tonemapping tonemapping) && tonemapping.mode.value == TonemappingMode.ACES);
        Assert.True(profile.TryGet(out Bloom bloom) && bloom.intensity.value == 0.12f && bloom.intensity.overrideState);
        Assert.True(profile.TryGet(out FilmGrain grain) && !grain.active);
        Assert.True(Logged("GarleZa lighting enhanced.") && Logged("GarleZa post-processing enhanced."));

        // In the Empty scene there is no directional light, so adding the enhancer logs a warning.
        // It also builds a volume named "GarleZa Global Volume" that has a profile.
        Boot("Empty");
        new GameObject("Enhancer").AddComponent<GarleZaVisualEnhancer>();
        Assert.True(Logged("WARNING: GarleZaVisualEnhancer: No Directional Light found."));
        Assert.True(Logged("GarleZaVisualEnhancer created a Global Volume."));
        Assert.NotNull(GameObject.Find("GarleZa Global Volume").GetComponent<Volume>().profile);
    }
}

public class CommandTests
{
    [Fact]
    public void EachUnknownCommandKeyNameOrMethodPrintsOneLineAndTheRunGoesOn()
    {
        Boot();
        var lines = new System.Collections.Generic.List<string>();
        // Output is redirected to collect the lines and restored in finally, so a failing Do
        // cannot leave later tests writing into this list.
        GarleZa.Play.Commands.Output = lines.Add;
        try
        {
            // Of the eleven commands, the first ten are bad and must each print one line. The good
            // "run 0.5" last shows that a bad command does not stop the ones after it.
            Do("fly", "hold W Escape 0.5", "click Nowhere", "get Nothing enabled", "toggle Shadows Toggle",
                "select Resolution Dropdown 720p", "call Pre-Race Menu Nope", "set Player Car useUI maybe", "get Player Car nope", "fps 0", "run 0.5");
        }
        finally
        {
            GarleZa.Play.Commands.Output = System.Console.WriteLine;
        }
        Assert.Equal(new[] { "unknown command: fly", "unknown key: Escape", "no active Button named 'Nowhere'", "no object named 'Nothing'",
            "no active Toggle named 'Shadows Toggle'", "not an index: 720p",
            "no method 'Nope' on 'Pre-Race Menu'", "'maybe' does not fit useUI (Boolean)", "no field or property 'nope' on 'Player Car'",
            "not a positive number of frames a second: 0" }, lines);
        // The frame count of 31 shows that none of the rejected commands stepped the game. The bad
        // key in "hold W Escape 0.5" rejects the whole command, so W is never held, and the toggle
        // is not found as active and stays on.
        Assert.Equal(31, Time.frameCount);
        Assert.False(Input.GetKey(KeyCode.W));
        Assert.True(Get<Toggle>("Shadows Toggle").isOn);
    }
}
