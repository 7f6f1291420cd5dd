/*
 * Applies a fixed set of rendering, physics and culling limits at startup and on every scene load,
 * and adapts render resolution to frame time. Before the first scene loads, static initialization
 * sets global quality, physics and job-worker limits and creates a hidden, persistent host with
 * the single instance. The static scene-load callback uses that instance to adjust the pipeline
 * asset, camera cull distances, animators, particles, reflection probes and volume profiles. The
 * instance's Update keeps a smoothed frame time, steps the scalable-buffer size every half second,
 * and every two seconds drops interpolation on rigidbodies far from the main camera.
 */
using System.Collections.Generic;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

// Res-agnostic mode: the game dynamically lowers its internal render scale only when
// frame time exceeds the 60 FPS target, then restores it when performance recovers.
internal sealed class GarleZaPerformanceRuntime : MonoBehaviour
{
    const float TargetFps = 60f;
    const float MinimumRenderScale = 0.55f;
    const float MaximumRenderScale = 1.00f;
    /// <summary>
    /// Scale falls twice as fast as it rises: 1.00 to 0.55 takes nine half-second checks, and 0.55
    /// back to 1.00 takes eighteen.
    /// </summary>
    const float RenderScaleStepDown = 0.05f;
    const float RenderScaleStepUp = 0.025f;

    /// <summary>
    /// CameraCullDistance is the layer 0 cull distance and the cap for layer 8; FarPhysicsDistance
    /// is both the layer 1 cull distance and the radius beyond which rigidbody interpolation is
    /// dropped.
    /// </summary>
    const float CameraCullDistance = 1400f;
    const float FarPhysicsDistance = 250f;

    static GarleZaPerformanceRuntime instance;
    static bool initialized;

    float resolutionCheckTimer;
    float componentCheckTimer;
    /// <summary>
    /// Holds each far rigidbody's interpolation mode as it was when first switched off, so it can
    /// be put back.
    /// </summary>
    readonly Dictionary<Rigidbody, RigidbodyInterpolation> rigidbodyInterpolationStates = new();
    readonly List<Camera> gameCameras = new(8);

    /// <summary>
    /// Starting at 1/60 s places the controller inside its hold band until real frames arrive;
    /// currentRenderScale starts at 0.80, inside the allowed range.
    /// </summary>
    float smoothedFrameTime = 1f / TargetFps;
    float currentRenderScale = 0.80f;
    bool usingHardwareDynamicResolution;

    /// <summary>
    /// SubsystemRegistration runs before BeforeSceneLoad, so statics left from a previous play
    /// session when domain reload is off are cleared, and the sceneLoaded handler is removed before
    /// Initialize adds it again.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        instance = null;
        initialized = false;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        if (initialized)
            return;

        initialized = true;
        ConfigureGlobalSettings();
        SceneManager.sceneLoaded += OnSceneLoaded;

        // HideInHierarchy keeps the host out of the Hierarchy window and DontSave keeps it out of
        // saved scenes; AddComponent runs Awake at once, which finds no other instance and
        // registers this one.
        GameObject host = new GameObject("GarleZa Performance Runtime");
        host.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSave;
        instance = host.AddComponent<GarleZaPerformanceRuntime>();
        DontDestroyOnLoad(host);
    }

    static void ConfigureGlobalSettings()
    {
        // vSync has to be off for targetFrameRate to take effect; the 120 cap lies above the 60
        // FPS the render-scale controller aims for.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 120;
        // Preserve render/simulation importance over background asset loading.
        Application.backgroundLoadingPriority = ThreadPriority.Low;
        Time.maximumDeltaTime = 0.1f;

        // Keep only as many high-resolution mip levels as the budget allows.
        QualitySettings.streamingMipmapsActive = true;
        QualitySettings.streamingMipmapsMemoryBudget = 256f;
        QualitySettings.streamingMipmapsRenderersPerFrame = 128;
        QualitySettings.streamingMipmapsMaxLevelReduction = 4;
        QualitySettings.streamingMipmapsMaxFileIORequests = 64;
        QualitySettings.particleRaycastBudget = 128;
        QualitySettings.realtimeReflectionProbes = true;
        QualitySettings.softParticles = false;
        QualitySettings.softVegetation = false;
        // Each Min or Max here can only lower the existing setting's quality: a lodBias of 1 stays
        // 1 while 2 becomes 1.25, and terrainPixelError is raised to at least 4.
        QualitySettings.lodBias = Mathf.Min(QualitySettings.lodBias, 1.25f);
        QualitySettings.enableLODCrossFade = false;
        QualitySettings.terrainPixelError = Mathf.Max(QualitySettings.terrainPixelError, 4f);
        QualitySettings.terrainDetailDensityScale = Mathf.Min(QualitySettings.terrainDetailDensityScale, 0.6f);
        QualitySettings.terrainDetailDistance = Mathf.Min(QualitySettings.terrainDetailDistance, 60f);
        QualitySettings.terrainTreeDistance = Mathf.Min(QualitySettings.terrainTreeDistance, 1200f);

        Physics.defaultSolverIterations = Mathf.Min(Physics.defaultSolverIterations, 4);
        Physics.defaultSolverVelocityIterations = Mathf.Min(Physics.defaultSolverVelocityIterations, 1);

        // E.g. 8 logical processors give 7, clamped to 4; 2 give 1; 1 gives 0, raised to 1. A
        // failure is logged and startup continues.
        try
        {
            // Leave one core free for the main thread, with at most four workers.
            JobsUtility.JobWorkerCount = Mathf.Clamp(SystemInfo.processorCount - 1, 1, 4);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("Could not cap Unity job workers: " + ex.Message);
        }
    }

    void Awake()
    {
        // A duplicate component is destroyed along with its GameObject, keeping one instance.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        // Configures the active pipeline asset and its volume profile, then every scene open at
        // this point; later scenes go through OnSceneLoaded.
        ConfigurePipelineAsset();
        ConfigureVolumeProfile((GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.volumeProfile);
        RefreshLoadedScenes();
    }

    void Update()
    {
        // Unscaled time keeps the smoothing and timers running when timeScale is 0. Frames of 0 s,
        // or of 1 s and longer, stay out of the average; with factor 0.08, about 28 frames cover
        // 90% of a step change.
        float frameTime = Time.unscaledDeltaTime;
        if (frameTime > 0f && frameTime < 1f)
            smoothedFrameTime = Mathf.Lerp(smoothedFrameTime, frameTime, 0.08f);

        resolutionCheckTimer += Time.unscaledDeltaTime;
        componentCheckTimer += Time.unscaledDeltaTime;

        if (resolutionCheckTimer >= 0.5f)
        {
            resolutionCheckTimer = 0f;
            UpdateDynamicResolution();
        }

        if (componentCheckTimer >= 2f)
        {
            componentCheckTimer = 0f;
            UpdateDistantRigidbodyInterpolation();
        }
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (instance == null)
            return;

        instance.ConfigurePipelineAsset();
        instance.ApplyToScene(scene);
        instance.RebuildCameraList();
    }

    internal static void RefreshLoadedScenes()
    {
        if (instance == null)
            return;

        for (int i = 0; i < SceneManager.sceneCount; i++)
            instance.ApplyToScene(SceneManager.GetSceneAt(i));

        instance.RebuildCameraList();
    }

    internal static void RefreshDynamicResolutionState()
    {
        if (instance == null)
            return;

        instance.UpdateDynamicResolution();
    }

    /// <summary>
    /// Runs at Awake and on each scene load. The light cap keeps lower existing values, and
    /// renderScale is forced back to 1 unless IsUpscalerSelected returns true.
    /// </summary>
    void ConfigurePipelineAsset()
    {
        if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset))
            return;

        asset.useSRPBatcher = true;
        asset.maxAdditionalLightsCount = Mathf.Min(asset.maxAdditionalLightsCount, 2);
        // Internal scaling is reserved solely for the performance mode.
        if (!IsUpscalerSelected() && asset.renderScale != 1f)
            asset.renderScale = 1f;
        ConfigureVolumeProfile(asset.volumeProfile);
    }

    /// <summary>
    /// The static track root is matched by exact root name; its whole subtree moves to layer 8,
    /// which gets its own cull distance in ApplyToScene.
    /// </summary>
    const int StaticTrackLayer = 8;
    const string StaticTrackRootName = "Spa-Francorchamps Track";

    static void ApplyStaticTrackLayer(Scene scene)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root != null && root.name == StaticTrackRootName)
                SetLayerRecursively(root.transform, StaticTrackLayer);
        }
    }

    static void SetLayerRecursively(Transform current, int layer)
    {
        current.gameObject.layer = layer;
        for (int i = 0; i < current.childCount; i++)
            SetLayerRecursively(current.GetChild(i), layer);
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects and objects outside this scene, such as
    /// assets; the scene comparison in each loop keeps only this scene's objects.
    /// </summary>
    void ApplyToScene(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded)
            return;

        // The track root parents its geometry, so one recursive layer change covers all of it.
        ApplyStaticTrackLayer(scene);

        foreach (Camera cam in Resources.FindObjectsOfTypeAll<Camera>())
        {
            if (cam == null || cam.gameObject.scene != scene)
                continue;

            // Only on-screen game cameras allow dynamic resolution; UpdateDynamicResolution later
            // overrides this flag for cached cameras.
            cam.allowDynamicResolution =
                cam.cameraType == CameraType.Game && cam.targetTexture == null;

            if (GraphicsSettings.currentRenderPipeline == null)
                cam.layerCullSpherical = true;

            // A distance of 0 makes the layer use the far clip plane. With a far plane of 1000,
            // layer 0 gets 1400, layer 8 gets 950, layer 1 gets 250, layer 4 gets 350 and layer 5
            // gets 0. The modified array only applies once it is assigned back.
            var distances = cam.layerCullDistances;
            if (distances.Length > 0)
                distances[0] = CameraCullDistance;

            if (distances.Length > StaticTrackLayer)
                distances[StaticTrackLayer] = Mathf.Min(CameraCullDistance, cam.farClipPlane * 0.95f);

            if (distances.Length > 1)
                distances[1] = FarPhysicsDistance;

            if (distances.Length > 4)
                distances[4] = 350f;
            if (distances.Length > 5)
                distances[5] = 0f;

            cam.layerCullDistances = distances;
        }

        foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            if (canvas != null && canvas.gameObject.scene == scene)
                canvas.pixelPerfect = false;
        }

        // CullCompletely stops animation while renderers are not visible, and Pause below stops
        // particle simulation off screen.
        foreach (Animator animator in Resources.FindObjectsOfTypeAll<Animator>())
        {
            if (animator != null && animator.gameObject.scene == scene)
                animator.cullingMode = AnimatorCullingMode.CullCompletely;
        }

        foreach (ParticleSystem particles in Resources.FindObjectsOfTypeAll<ParticleSystem>())
        {
            if (particles == null || particles.gameObject.scene != scene)
                continue;

            var main = particles.main;
            main.cullingMode = ParticleSystemCullingMode.Pause;
        }

        foreach (ReflectionProbe probe in Resources.FindObjectsOfTypeAll<ReflectionProbe>())
        {
            if (probe == null || probe.gameObject.scene != scene)
                continue;

            // Only realtime probes change: updates are spread over frames one face at a time, and
            // resolution is capped at 128, keeping smaller values.
            if (probe.mode == ReflectionProbeMode.Realtime)
            {
                probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
                probe.resolution = Mathf.Min(probe.resolution, 128);
            }
        }

        foreach (Volume volume in Resources.FindObjectsOfTypeAll<Volume>())
        {
            if (volume != null && volume.gameObject.scene == scene)
                ConfigureVolumeProfile(volume.profile);
        }

        RebuildCameraList();
    }

    void RebuildCameraList()
    {
        gameCameras.Clear();

        foreach (Camera cam in Resources.FindObjectsOfTypeAll<Camera>())
        {
            if (cam != null && cam.gameObject.scene.IsValid() &&
                cam.gameObject.scene.isLoaded && cam.cameraType == CameraType.Game &&
                cam.targetTexture == null)
            {
                gameCameras.Add(cam);
            }
        }
    }

    /// <summary>
    /// Hardware dynamic resolution runs only when the platform supports it and IsUpscalerSelected
    /// is false; otherwise the buffers are reset to full size and the method returns early.
    /// </summary>
    void UpdateDynamicResolution()
    {
        bool useHardwareDynamicResolution =
            SystemInfo.supportsDynamicResolution && !IsUpscalerSelected();

        if (usingHardwareDynamicResolution != useHardwareDynamicResolution)
        {
            usingHardwareDynamicResolution = useHardwareDynamicResolution;
            if (usingHardwareDynamicResolution)
            {
                currentRenderScale =
                    Mathf.Clamp(currentRenderScale, MinimumRenderScale, MaximumRenderScale);
            }
        }

        // Iterates backwards so removing a destroyed camera does not skip the next entry.
        for (int i = gameCameras.Count - 1; i >= 0; i--)
        {
            Camera cam = gameCameras[i];
            if (cam == null)
                gameCameras.RemoveAt(i);
            else
                cam.allowDynamicResolution = usingHardwareDynamicResolution;
        }

        if (!usingHardwareDynamicResolution)
        {
            if (Mathf.Abs(ScalableBufferManager.widthScaleFactor - 1f) > 0.001f)
                ScalableBufferManager.ResizeBuffers(1f, 1f);
            return;
        }

        // Below the target FPS the internal resolution steps down; with headroom
        // above it, detail is restored step by step up to native resolution.
        float currentFps = 1f / Mathf.Max(0.001f, smoothedFrameTime);

        // Example: a smoothed frame time of 0.020 s gives 50 FPS, below 58, so 0.80 becomes 0.75;
        // 0.014 s gives about 71 FPS, above 65, so 0.80 becomes 0.825.
        if (currentFps < TargetFps - 2f)
            currentRenderScale = Mathf.Max(MinimumRenderScale, currentRenderScale - RenderScaleStepDown);
        else if (currentFps > TargetFps + 5f)
            currentRenderScale = Mathf.Min(MaximumRenderScale, currentRenderScale + RenderScaleStepUp);

        // Buffers are resized only when the scale differs from the current width factor by at
        // least 0.01, with the same factor on both axes.
        if (Mathf.Abs(ScalableBufferManager.widthScaleFactor - currentRenderScale) >= 0.010f)
            ScalableBufferManager.ResizeBuffers(currentRenderScale, currentRenderScale);
    }

    // Interpolation is dropped for rigidbodies far from the main camera and
    // restored when they come back into range. Nothing is disabled, so the
    // bodies remain physically simulated at the same intervals.
    void UpdateDistantRigidbodyInterpolation()
    {
        Camera mainCamera = Camera.main;
        if (mainCamera == null)
            return;

        foreach (Rigidbody rigidbody in Resources.FindObjectsOfTypeAll<Rigidbody>())
        {
            if (rigidbody == null || !rigidbody.gameObject.scene.IsValid() ||
                !rigidbody.gameObject.scene.isLoaded)
                continue;

            if (Vector3.Distance(mainCamera.transform.position, rigidbody.worldCenterOfMass) > FarPhysicsDistance)
            {
                // The mode is saved only on the first far check, so later passes do not overwrite
                // it with None.
                if (!rigidbodyInterpolationStates.ContainsKey(rigidbody))
                    rigidbodyInterpolationStates.Add(rigidbody, rigidbody.interpolation);

                rigidbody.interpolation = RigidbodyInterpolation.None;
            }
            else if (rigidbodyInterpolationStates.TryGetValue(rigidbody, out RigidbodyInterpolation original))
            {
                // Removing the entry lets the body be recorded afresh if it moves out of range
                // again.
                rigidbody.interpolation = original;
                rigidbodyInterpolationStates.Remove(rigidbody);
            }
        }
    }

    /// <summary>
    /// Returns GarleZaGraphicsSettings.PerformanceModeEnabled, which decides both the pipeline
    /// render scale and whether the scalable-buffer controller runs.
    /// </summary>
    static bool IsUpscalerSelected()
    {
        return GarleZaGraphicsSettings.PerformanceModeEnabled;
    }

    /// <summary>
    /// Each component is changed only if the profile contains it; Mathf.Min caps keep lower
    /// existing step counts, and depth of field is switched off rather than tuned.
    /// </summary>
    static void ConfigureVolumeProfile(VolumeProfile profile)
    {
        if (profile == null)
            return;

        if (profile.TryGet(out ScreenSpaceReflectionVolumeSettings ssr))
        {
            Set(ssr.resolution,
                ScreenSpaceReflectionVolumeSettings.Resolution.Downscaled);
            Set(ssr.upscalingMethod,
                ScreenSpaceReflectionVolumeSettings.UpscalingMethod.TemporalAccumulation);
            Set(ssr.marchingMethod,
                ScreenSpaceReflectionVolumeSettings.MarchingMethod.Linear);
            Set(ssr.hitRefinementSteps, 2);
            Set(ssr.maxRayLength, 20f);
            Set(ssr.maxRaySteps, 24);
            Set(ssr.minimumSmoothness, 0.55f);
            Set(ssr.smoothnessFadeStart, 0.75f);
            Set(ssr.roughnessFilter,
                ScreenSpaceReflectionVolumeSettings.RoughReflectionsQuality.FilterNoiseBasedOnSmoothness);
            Set(ssr.contactHardeningScale, 0f);
            Set(ssr.reflectSky, false);
        }

        if (profile.TryGet(out VolumetricFogVolumeComponent fog))
        {
            Set(fog.maxSteps, Mathf.Min(fog.maxSteps.value, 64));
            Set(fog.blurIterations, 1);
            Set(fog.enableAdditionalLightsContribution, false);
        }

        if (profile.TryGet(out VolumetricClouds clouds))
        {
            Set(clouds.microErosion, false);
            Set(clouds.numPrimarySteps, Mathf.Min(clouds.numPrimarySteps.value, 24));
            Set(clouds.numLightSteps, Mathf.Min(clouds.numLightSteps.value, 1));
        }

        if (profile.TryGet(out UnityEngine.Rendering.Universal.DepthOfField depthOfField))
            depthOfField.active = false;
    }

    /// <summary>
    /// Setting overrideState makes the profile's value take the place of the component default when
    /// volumes are blended.
    /// </summary>
    static void Set<T>(VolumeParameter<T> parameter, T value)
    {
        parameter.overrideState = true;
        parameter.value = value;
    }
}
