/*
 * Checks the settings menu and the performance runtime end to end. Boot loads a scene, Get and
 * Object find scene objects by name, and Do replays UI steps written as strings, in order. The
 * tests read and write global engine state such as QualitySettings, PlayerPrefs, Screen and
 * GraphicsSettings, so every test begins with Boot. A second Boot with keepPrefs set is used as
 * the next start of the game, with the saved choices left in place.
 */
using System.IO;
using System.Linq;
using GarleZa.Play;
using StandIn;
using TMPro;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Harness;
using Mode = UnityEngine.Rendering.Universal.ScreenSpaceReflectionVolumeSettings.ReflectionMode;

public class SettingsTests
{
    /// <summary>
    /// Read again on every access, so it follows a pipeline asset swapped in during a test. The
    /// cast throws if the current pipeline is not a URP asset.
    /// </summary>
    static UniversalRenderPipelineAsset Asset => (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;

    [Fact]
    public void GraphicsTogglesSaveApplyAndHoldOnTheNextStart()
    {
        Boot();
        // All three toggles start on and the main camera starts with SMAA; each later toggle step
        // flips this starting state.
        Toggle shadows = Get<Toggle>("Shadows Toggle"), aa = Get<Toggle>("Anti-Aliasing Toggle"), ssr = Get<Toggle>("SSR Toggle");
        UniversalAdditionalCameraData main = Get<UniversalAdditionalCameraData>("Main Camera");
        ScreenSpaceReflectionVolumeSettings reflections = null;
        // TryGet leaves reflections null when the profile has no such override, and the mode
        // checks would then fail with a null reference.
        Get<Volume>("Global Volume").profile.TryGet(out reflections);
        // The test relies on the feature that the toggles switch off sitting at index 0 of the
        // renderer data's list.
        ScriptableRendererFeature feature = Game.RendererData.rendererFeatures[0];
        Assert.True(shadows.isOn && aa.isOn && ssr.isOn);
        Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, main.antialiasing);

        // The settings panel is opened first so the toggles can be reached.
        Do("click Settings Button", "toggle Shadows Toggle", "toggle Anti-Aliasing Toggle", "toggle SSR Toggle");
        // Switching shadows off is applied in two places, the global shadow quality and the
        // camera's own renderShadows flag.
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.False(main.renderShadows);
        Assert.Equal(AntialiasingMode.None, main.antialiasing);
        Assert.Equal(Mode.Disabled, reflections.mode.value);
        Assert.False(feature.isActive);

        Boot(keepPrefs: true);
        Assert.False(Get<Toggle>("Shadows Toggle").isOn || Get<Toggle>("SSR Toggle").isOn || Get<Toggle>("Anti-Aliasing Toggle").isOn);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        // Checking the Track Camera shows the saved anti-aliasing reaches a camera other than the
        // one checked before the restart.
        Assert.Equal(AntialiasingMode.None, Get<UniversalAdditionalCameraData>("Track Camera").antialiasing);
        Do("click Settings Button", "toggle SSR Toggle", "toggle Shadows Toggle");
        // Looked up again so the mode is read from the volume of the freshly booted scene rather
        // than the one captured before the restart.
        Get<Volume>("Global Volume").profile.TryGet(out reflections);
        Assert.Equal(Mode.ScreenSpace, reflections.mode.value);
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);

        // A scene outside the managed list is left as it is.
        Host.RegisterScene("Garage", Scenes.MainMenu);
        SceneManager.LoadScene("Garage");
        // SceneManager.LoadScene completes on a later frame, so frames are stepped before the new
        // scene's buttons are used.
        Host.Step(2);
        // Garage is registered with the main menu's content, which is why its settings open
        // through the Open Settings Button.
        Do("click Open Settings Button", "toggle Shadows Toggle");
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.True(Get<UniversalAdditionalCameraData>("Main Camera").renderShadows);
    }

    [Fact]
    public void PerformanceModeLowersTheRenderCostAndRestoresIt()
    {
        Boot("MainMenu");
        var pipeline = (UniversalRenderPipeline)RenderPipelineManager.currentPipeline;
        // Captured first so the restore check compares with the scene's own LOD bias rather than a
        // fixed number.
        float lodBias = QualitySettings.lodBias;
        Do("click Open Settings Button", "toggle Performance Mode Toggle");
        // The two reads of the upscaler pref use opposite defaults, 0 here and 3 after the
        // toggle-off, so a key that is never written fails both checks.
        Assert.Equal(3, PlayerPrefs.GetInt("GarleZa.Settings.UpscalerMode", 0));
        Assert.Equal(0.7f, Asset.renderScale);
        Assert.Equal(0.35f, QualitySettings.lodBias);
        Assert.Equal(1, QualitySettings.maximumLODLevel);
        Assert.Equal(1024, Asset.mainLightShadowmapResolution);
        Assert.Equal("unity.stp", pipeline.upscaler);

        // Turning it off puts back full render scale, the captured LOD bias, LOD level 0, a 2048
        // shadow map and the automatic upscaler.
        Do("toggle Performance Mode Toggle");
        Assert.Equal(0, PlayerPrefs.GetInt("GarleZa.Settings.UpscalerMode", 3));
        Assert.Equal(1f, Asset.renderScale);
        Assert.Equal(lodBias, QualitySettings.lodBias);
        Assert.Equal(0, QualitySettings.maximumLODLevel);
        Assert.Equal(2048, Asset.mainLightShadowmapResolution);
        Assert.Equal("unity.auto", pipeline.upscaler);

        // Saved on, it is applied again at start, for as long as ten frames, once a URP asset
        // is there.
        Do("toggle Performance Mode Toggle");
        Boot("MainMenu", keepPrefs: true);
        Assert.True(Get<Toggle>("Performance Mode Toggle").isOn);
        // Clearing the default pipeline and reloading starts the scene with no URP asset; four
        // frames later a new asset is installed.
        GraphicsSettings.defaultRenderPipeline = null;
        SceneManager.LoadScene("MainMenu");
        Host.Step(4);
        var late = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        GraphicsSettings.defaultRenderPipeline = late;
        Host.Step();
        // A freshly created asset carries the default render scale, so 0.7 shows the saved mode
        // reached it on the frame after it appeared.
        Assert.Equal(0.7f, late.renderScale);
    }

    [Fact]
    public void ResolutionPresetsFollowTheScreenAndTheSavedChoice()
    {
        Boot("MainMenu");
        Dropdown dropdown = Get<Dropdown>("Resolution Dropdown");
        // The dropdown lists only the two presets the screen supports and preselects the second,
        // 1080p.
        Assert.Equal(new[] { "720p", "1080p" }, dropdown.options.Select(o => o.text));
        Assert.Equal(1, dropdown.value);
        Do("click Open Settings Button", "select Resolution Dropdown 0");
        Assert.Equal(1280, Screen.width);
        Assert.Equal("720p", Get<Text>("Resolution Caption").text);
        Do("select Resolution Dropdown 1");
        // Choosing 1080p also sets a 144 Hz refresh rate and saves its numerator.
        Assert.Equal(144d, Screen.currentResolution.refreshRateRatio.value);
        Assert.Equal(144, PlayerPrefs.GetInt("GarleZa.Settings.RefreshNumerator", 0));
        // Ends on 720p so the restart below must restore that choice rather than the default.
        Do("select Resolution Dropdown 0");

        Boot("MainMenu", keepPrefs: true);
        Assert.Equal(0, Get<Dropdown>("Resolution Dropdown").value);
        Assert.Equal(720, Screen.height);
        Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);

        // With only 1024×768 available neither preset fits, so after the reload the dropdown is
        // disabled and the caption explains why.
        Screen.resolutions = new[] { new Resolution { width = 1024, height = 768 } };
        SceneManager.LoadScene("MainMenu");
        Host.Step();
        Assert.False(Get<Dropdown>("Resolution Dropdown").interactable);
        Assert.Equal("No supported resolutions", Get<Text>("Resolution Caption").text);
    }

    [Fact]
    public void LogOutSignsOutAndShowsCreateAccount()
    {
        Boot("MainMenu");
        // The signed-in flag is set directly so the account button shows LOG OUT without a real
        // sign-in.
        Get<LeaderboardService>("Leaderboard Service").isSignedIn = true;
        Do("click Open Settings Button");
        Assert.Equal("LOG OUT", Object("Account Logout Button").GetComponentInChildren<Text>().text);
        Do("click Account Logout Button");
        Assert.False(Get<LeaderboardService>("Leaderboard Service").isSignedIn);
        Assert.True(Logged("LeaderboardService: signed out."));
        Assert.False(Object("Settings Panel").activeSelf);
        Assert.True(Object("Create Account Panel").activeSelf);
    }

    [Fact]
    public void MainMenuQuitsAfterSavingAndReadsOutTheDropdowns()
    {
        Boot("MainMenu");
        Do("click Show Selection Button");
        Assert.Equal("Error: Please make a selection", Get<TextMeshProUGUI>("Dropdown Result").text);
        // Choices 2 and 1 are read out as "2 - 1" under a fixed heading and a line break.
        Do("select Dropdown 2", "select Dropdown With Placeholder 1", "click Show Selection Button");
        Assert.Equal("Selected values:\n2 - 1", Get<TextMeshProUGUI>("Dropdown Result").text);

        // A marker pref is written so the file check proves the exit path flushed PlayerPrefs to
        // disk before asking to quit.
        PlayerPrefs.SetInt("GarleZa.Test", 7);
        Do("click Exit Button");
        Assert.True(Logged("Game data saved."));
        Assert.True(Host.QuitRequested);
        Assert.Contains("GarleZa.Test", File.ReadAllText(PrefsPath));
    }
}

public class PerformanceRuntimeTests
{
    [Fact]
    public void EngineIsCappedAtStartAndEachSceneIsTuned()
    {
        Boot();
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(120, Application.targetFrameRate);
        Assert.Equal(0.1f, Time.maximumDeltaTime);
        Assert.Equal(60f, QualitySettings.terrainDetailDistance);
        Assert.Equal(4, Physics.defaultSolverIterations);
        // The worker count is bounded between 1 and 4 rather than fixed.
        Assert.InRange(JobsUtility.JobWorkerCount, 1, 4);
        // Track and kerb geometry is moved to layer 8, which the track camera culls at 950 m
        // instead of the 1400 m used for layer 0.
        Assert.Equal(8, Object("Spa-Francorchamps Track").layer);
        Assert.Equal(8, Object("Kerb Straight").layer);
        Camera track = Get<Camera>("Track Camera");
        Assert.Equal(1400f, track.layerCullDistances[0]);
        Assert.Equal(950f, track.layerCullDistances[8]);
        Assert.True(track.allowDynamicResolution);
        Get<Volume>("Global Volume").profile.TryGet(out ScreenSpaceReflectionVolumeSettings ssr);
        Assert.Equal(ScreenSpaceReflectionVolumeSettings.Resolution.Downscaled, ssr.resolution.value);
        // The override flag is checked too, because a Volume applies a parameter's value only when
        // its overrideState is set.
        Assert.True(ssr.resolution.overrideState);
        Get<Volume>("Global Volume").profile.TryGet(out VolumetricFogVolumeComponent fog);
        Assert.Equal(64, fog.maxSteps.value);
        Get<Volume>("Global Volume").profile.TryGet(out VolumetricClouds clouds);
        Assert.Equal(24, clouds.numPrimarySteps.value);
        Get<Volume>("Global Volume").profile.TryGet(out UnityEngine.Rendering.Universal.DepthOfField depth);
        Assert.False(depth.active);

        // Taken before leaving the scene. The later runtime != null uses Unity's overloaded
        // equality, so it fails if the scene change destroyed the object.
        GameObject runtime = Object("GarleZa Performance Runtime");
        // On the track, Exit loads the main menu instead of quitting.
        Do("click Exit Button");
        Host.Step();
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.True(runtime != null && runtime.scene.name == "DontDestroyOnLoad");
    }

    [Fact]
    public void RenderScaleFollowsTheFrameRateUnlessPerformanceModeIsOn()
    {
        Boot("MainMenu");
        // At a steady 30 fps for six seconds, dynamic resolution settles at 0.55.
        Host.FrameTime = 1f / 30f;
        Host.Run(6f);
        Assert.Equal(0.55f, ScalableBufferManager.widthScaleFactor, 3);
        // Four checks in 2.2 s, each 0.025 up once the smoothed rate is past 65 fps.
        Host.FrameTime = 1f / 120f;
        Host.Run(2.2f);
        // 0.55 plus four steps of 0.025 gives the expected 0.65.
        Assert.Equal(0.65f, ScalableBufferManager.widthScaleFactor, 3);
        Do("click Open Settings Button", "toggle Performance Mode Toggle");
        // Performance mode forces full scale, overriding the frame-rate-driven value.
        Assert.Equal(1f, ScalableBufferManager.widthScaleFactor);
    }

    [Fact]
    public void FarBodiesLoseInterpolationUntilTheyComeBack()
    {
        Boot("MainMenu");
        // A kinematic body placed 300 m out along z with interpolation on. Runs of a little over
        // two seconds give the periodic check time to reach it.
        var body = new GameObject("Far Body").AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.position = new Vector3(0f, 0f, 300f);
        Host.Run(2.1f);
        Assert.Equal(RigidbodyInterpolation.None, body.interpolation);
        body.position = new Vector3(0f, 0f, 10f);
        Host.Run(2.1f);
        Assert.Equal(RigidbodyInterpolation.Interpolate, body.interpolation);
    }
}
