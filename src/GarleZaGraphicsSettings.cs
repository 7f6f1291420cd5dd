/*
 * Keeps the player's graphics toggles (screen-space reflections, anti-aliasing, shadows and a
 * performance mode) in PlayerPrefs and pushes them onto loaded scenes, cameras, volumes, renderer
 * features and the active URP asset. Initialize runs before the first scene loads, reads the saved
 * toggles and hooks sceneLoaded, so each later scene load goes through ApplyToScene. Configure
 * narrows which scenes and renderer data are touched, and each setter stores its value, saves,
 * then reapplies to the loaded scenes. The first value seen for each camera's anti-aliasing, each
 * volume's reflection mode, the LOD settings and each asset's shadow resolution is cached, so
 * turning a toggle back on restores authored values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

internal static class GarleZaGraphicsSettings
{
    internal const string ResolutionWidthKey = "GarleZa.Settings.ResolutionWidth";
    internal const string ResolutionHeightKey = "GarleZa.Settings.ResolutionHeight";
    internal const string RefreshNumeratorKey = "GarleZa.Settings.RefreshNumerator";
    internal const string RefreshDenominatorKey = "GarleZa.Settings.RefreshDenominator";
    private const string SsrKey = "GarleZa.Settings.SSR";
    private const string AntiAliasingKey = "GarleZa.Settings.AntiAliasing";
    private const string ShadowsKey = "GarleZa.Settings.Shadows.v2";
    private const string UpscalerModeKey = "GarleZa.Settings.UpscalerMode";
    /// <summary>
    /// Performance mode is stored under the upscaler key as this value; Initialize treats only an
    /// exact match as on, so any other saved integer, including the default 0, means off.
    /// </summary>
    private const int StpEnabledPreferenceValue = 3;
    private const string StpUpscalerId = "unity.stp";
    private const string BilinearUpscalerId = "unity.bilinear";
    private const string AutomaticUpscalerId = "unity.auto";
    /// <summary>
    /// Performance-mode limits: the LOD bias is capped at this value, the maximum LOD level is
    /// raised to at least this level, and the main light shadow map is set to this resolution.
    /// </summary>
    private const float PerformanceModeLodBias = 0.35f;
    private const int PerformanceModeMaximumLodLevel = 1;
    private const int PerformanceModeShadowResolution = 1024;
    /// <summary>
    /// Empty means every scene is managed (see IsManagedScene); Configure replaces it with a copy
    /// of the caller's array.
    /// </summary>
    private static string[] managedSceneNames = Array.Empty<string>();
    private static UniversalRendererData[] ssrRendererDataTargets = Array.Empty<UniversalRendererData>();
    /// <summary>
    /// Pairs of camera data and its anti-aliasing when first seen, searched linearly by reference;
    /// entries are added once and cleared only by ResetStatics.
    /// </summary>
    private static readonly List<KeyValuePair<UniversalAdditionalCameraData, AntialiasingMode>> originalAntialiasing =
        new List<KeyValuePair<UniversalAdditionalCameraData, AntialiasingMode>>();
    /// <summary>
    /// Same first-seen cache for the reflection mode of each SSR volume component.
    /// </summary>
    private static readonly List<KeyValuePair<ScreenSpaceReflectionVolumeSettings, ScreenSpaceReflectionVolumeSettings.ReflectionMode>> originalReflectionModes =
        new List<KeyValuePair<ScreenSpaceReflectionVolumeSettings, ScreenSpaceReflectionVolumeSettings.ReflectionMode>>();
    /// <summary>
    /// Used when anti-aliasing is on but a camera's own first-seen mode was None; Configure never
    /// lets this become None.
    /// </summary>
    private static AntialiasingMode antialiasingWhenEnabled = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
    /// <summary>
    /// Used when reflections are on but a volume's first-seen mode was Disabled.
    /// </summary>
    private static ScreenSpaceReflectionVolumeSettings.ReflectionMode defaultReflectionMode = ScreenSpaceReflectionVolumeSettings.ReflectionMode.ScreenSpace;
    /// <summary>
    /// Restored when shadows are on; Initialize falls back to All if the project starts with
    /// shadows disabled, so enabling shadows never leaves them off.
    /// </summary>
    private static ShadowQuality shadowQualityWhenEnabled = ShadowQuality.All;
    private static bool screenSpaceReflectionsEnabled = true;
    private static bool antiAliasingEnabled = true;
    private static bool shadowsEnabled = true;
    private static readonly Dictionary<UniversalRenderPipelineAsset, int> originalMainLightShadowResolutions =
        new Dictionary<UniversalRenderPipelineAsset, int>();
    /// <summary>
    /// Quality LOD values seen before performance mode changed them; the captured flag limits the
    /// capture to once until ResetStatics.
    /// </summary>
    private static float originalLodBias = 1f;
    private static bool originalLodSettingsCaptured;
    private static int originalMaximumLodLevel;
    private static bool performanceModeEnabled;
    private static bool initialized;
    /// <summary>
    /// Keeps the fallback warning to one log until ResetStatics.
    /// </summary>
    private static bool stpFallbackWarningLogged;

    internal static bool ScreenSpaceReflectionsEnabled => screenSpaceReflectionsEnabled;
    internal static bool AntiAliasingEnabled => antiAliasingEnabled;
    internal static bool ShadowsEnabled => shadowsEnabled;
    internal static bool PerformanceModeEnabled => performanceModeEnabled;

    /// <summary>
    /// Runs before any scene on every play start, so cached component references, captured defaults
    /// and the sceneLoaded handler from a previous session do not carry over when static fields
    /// survive between sessions; the toggle fields are reread by Initialize.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Removing first keeps Initialize's later subscription from adding a second handler.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        managedSceneNames = Array.Empty<string>();
        ssrRendererDataTargets = Array.Empty<UniversalRendererData>();
        originalAntialiasing.Clear();
        originalReflectionModes.Clear();
        originalMainLightShadowResolutions.Clear();
        originalLodSettingsCaptured = false;
        performanceModeEnabled = false;
        initialized = false;
        stpFallbackWarningLogged = false;
    }

    /// <summary>
    /// Runs after ResetStatics and before the first scene loads. Missing keys give on for the three
    /// toggles and off for performance mode, and LOD and shadow defaults are captured before
    /// anything can lower them.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        screenSpaceReflectionsEnabled = PlayerPrefs.GetInt(SsrKey, 1) != 0;
        antiAliasingEnabled = PlayerPrefs.GetInt(AntiAliasingKey, 1) != 0;
        shadowsEnabled = PlayerPrefs.GetInt(ShadowsKey, 1) != 0;
        performanceModeEnabled = PlayerPrefs.GetInt(UpscalerModeKey, 0) == StpEnabledPreferenceValue;
        shadowQualityWhenEnabled = QualitySettings.shadows == ShadowQuality.Disable
            ? ShadowQuality.All
            : QualitySettings.shadows;
        CapturePerformanceModeDefaults(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset);
        SceneManager.sceneLoaded += OnSceneLoaded;
        initialized = true;
    }

    /// <summary>
    /// Initializes on demand in case it is called before the BeforeSceneLoad hook. Null arrays
    /// become empty ones, which for scene names means every scene is managed and for renderer data
    /// means no SSR feature is toggled. Arrays are cloned, so later edits to the caller's arrays
    /// have no effect. After storing, it reapplies to all loaded scenes and asks
    /// GarleZaPerformanceRuntime to refresh them.
    /// </summary>
    internal static void Configure(
        string[] sceneNames,
        UniversalRendererData[] rendererDataTargets,
        AntialiasingMode enabledAntialiasing)
    {
        if (!initialized)
            Initialize();

        managedSceneNames = sceneNames != null ? (string[])sceneNames.Clone() : Array.Empty<string>();
        ssrRendererDataTargets = rendererDataTargets != null
            ? (UniversalRendererData[])rendererDataTargets.Clone()
            : Array.Empty<UniversalRendererData>();
        // A None argument is replaced with SMAA, since this mode is what cameras authored with
        // None receive when anti-aliasing is on.
        antialiasingWhenEnabled = enabledAntialiasing == AntialiasingMode.None
            ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
            : enabledAntialiasing;
        ApplyToLoadedScenes();
        GarleZaPerformanceRuntime.RefreshLoadedScenes();
    }

    /// <summary>
    /// Each setter updates the cached value, writes 1 or 0 to PlayerPrefs and saves at once, then
    /// reapplies to every loaded managed scene.
    /// </summary>
    internal static void SetScreenSpaceReflectionsEnabled(bool enabled)
    {
        screenSpaceReflectionsEnabled = enabled;
        PlayerPrefs.SetInt(SsrKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
        ApplyToLoadedScenes();
    }

    internal static void SetAntiAliasingEnabled(bool enabled)
    {
        antiAliasingEnabled = enabled;
        PlayerPrefs.SetInt(AntiAliasingKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
        ApplyToLoadedScenes();
    }

    internal static void SetShadowsEnabled(bool enabled)
    {
        shadowsEnabled = enabled;
        PlayerPrefs.SetInt(ShadowsKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
        ApplyToLoadedScenes();
        // Shadow changes also concern GarleZaPerformanceRuntime, so its scenes are refreshed after
        // the scene pass.
        GarleZaPerformanceRuntime.RefreshLoadedScenes();
    }

    /// <summary>
    /// Applies to the pipeline asset directly instead of through ApplyToLoadedScenes, so it takes
    /// effect even when no managed scene is loaded, then refreshes dynamic resolution state.
    /// </summary>
    internal static void SetPerformanceModeEnabled(bool enabled)
    {
        performanceModeEnabled = enabled;
        SaveUpscalerMode();
        ApplyPerformanceMode();
        GarleZaPerformanceRuntime.RefreshDynamicResolutionState();
    }

    /// <summary>
    /// LOD values are captured only the first time; shadow resolution is captured once per distinct
    /// asset, so an asset already recorded keeps its first value even after performance mode
    /// lowered it.
    /// </summary>
    private static void CapturePerformanceModeDefaults(UniversalRenderPipelineAsset asset)
    {
        if (!originalLodSettingsCaptured)
        {
            originalLodBias = QualitySettings.lodBias;
            originalMaximumLodLevel = QualitySettings.maximumLODLevel;
            originalLodSettingsCaptured = true;
        }

        if (asset != null && !originalMainLightShadowResolutions.ContainsKey(asset))
            originalMainLightShadowResolutions.Add(asset, asset.mainLightShadowmapResolution);
    }

    /// <summary>
    /// True only for one exact engine version string on Direct3D 11 with one GPU vendor ID, the
    /// configuration named in the warning below; there performance mode switches to bilinear
    /// upscaling instead of STP.
    /// </summary>
    private static bool RequiresBilinearFallback()
    {
        return Application.unityVersion == "6000.7.0b2" &&
               SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11 &&
               SystemInfo.graphicsDeviceVendorID == 0x8086;
    }

    /// <summary>
    /// Returns false without changing anything when the current pipeline is not URP. Enabled sets
    /// render scale 0.7, LOD bias at most 0.35, maximum LOD level at least 1 and a 1024 main light
    /// shadow map; for example authored bias 2 and level 0 become 0.35 and 1, while bias 0.2 stays
    /// 0.2. Disabled sets render scale to 1 and writes back the captured LOD values and per-asset
    /// shadow resolutions.
    /// </summary>
    internal static bool ApplyPerformanceMode()
    {
        UniversalRenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (asset == null)
            return false;

        // Capture has to come before the writes below, otherwise on a first call the performance
        // values would be recorded as the originals.
        CapturePerformanceModeDefaults(asset);
        bool bilinearFallback = performanceModeEnabled && RequiresBilinearFallback();
        if (performanceModeEnabled && bilinearFallback && !stpFallbackWarningLogged)
        {
            Debug.LogWarning("Performance Mode is using Bilinear instead of STP on this Unity 6.7 Beta / Intel D3D11 configuration because STP causes a Render Graph exception.");
            stpFallbackWarningLogged = true;
        }

        if (performanceModeEnabled)
        {
            asset.renderScale = 0.70f;
            QualitySettings.lodBias = Mathf.Min(originalLodBias, PerformanceModeLodBias);
            QualitySettings.maximumLODLevel = Mathf.Max(
                originalMaximumLodLevel,
                PerformanceModeMaximumLodLevel);
            asset.mainLightShadowmapResolution = PerformanceModeShadowResolution;
        }

        // The upscaler is only switched when a URP pipeline instance exists: automatic when off,
        // bilinear on the fallback configuration, otherwise STP.
        if (RenderPipelineManager.currentPipeline is UniversalRenderPipeline pipeline)
        {
            string upscalerId = !performanceModeEnabled
                ? AutomaticUpscalerId
                : bilinearFallback
                    ? BilinearUpscalerId
                    : StpUpscalerId;
            pipeline.SetUpscaler(upscalerId);
        }

        if (!performanceModeEnabled)
        {
            asset.renderScale = 1f;
            QualitySettings.lodBias = originalLodBias;
            QualitySettings.maximumLODLevel = originalMaximumLodLevel;
            // Restores every asset ever recorded, not only the current one; destroyed assets fail
            // the Unity null check and are skipped.
            foreach (KeyValuePair<UniversalRenderPipelineAsset, int> originalResolution in originalMainLightShadowResolutions)
            {
                if (originalResolution.Key != null)
                    originalResolution.Key.mainLightShadowmapResolution = originalResolution.Value;
            }
        }

        return true;
    }

    private static void SaveUpscalerMode()
    {
        PlayerPrefs.SetInt(UpscalerModeKey, performanceModeEnabled ? StpEnabledPreferenceValue : 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Newly loaded scenes, additive or single, get the same pass as scenes already loaded.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ApplyToScene(scene);
    }

    /// <summary>
    /// An empty list means every scene is managed; otherwise the name must match one entry exactly,
    /// case included.
    /// </summary>
    private static bool IsManagedScene(string sceneName)
    {
        if (managedSceneNames == null || managedSceneNames.Length == 0)
            return true;

        for (int index = 0; index < managedSceneNames.Length; index++)
        {
            if (string.Equals(managedSceneNames[index], sceneName, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static void ApplyToLoadedScenes()
    {
        for (int sceneIndex = 0; sceneIndex < SceneManager.sceneCount; sceneIndex++)
            ApplyToScene(SceneManager.GetSceneAt(sceneIndex));
    }

    /// <summary>
    /// Skips invalid, unloaded or unmanaged scenes. Global steps (shadow quality, SSR renderer
    /// features, performance mode) run again for each managed scene, then cameras and volumes are
    /// limited to those whose GameObject belongs to this scene; FindObjectsOfTypeAll also returns
    /// inactive objects, so disabled cameras and volumes are adjusted too.
    /// </summary>
    private static void ApplyToScene(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded || !IsManagedScene(scene.name))
            return;

        QualitySettings.shadows = shadowsEnabled ? shadowQualityWhenEnabled : ShadowQuality.Disable;

        ApplyRendererFeatures();
        ApplyPerformanceMode();

        UniversalAdditionalCameraData[] cameras = Resources.FindObjectsOfTypeAll<UniversalAdditionalCameraData>();
        for (int cameraIndex = 0; cameraIndex < cameras.Length; cameraIndex++)
        {
            UniversalAdditionalCameraData cameraData = cameras[cameraIndex];
            if (cameraData == null || cameraData.gameObject.scene != scene)
                continue;

            // On keeps the camera's first-seen mode, or antialiasingWhenEnabled if that was None;
            // off forces None. Example: a camera authored with FXAA gets None when off and FXAA
            // again when on.
            AntialiasingMode cameraAntialiasing = GetOriginalAntialiasing(cameraData);
            cameraData.antialiasing = antiAliasingEnabled
                ? (cameraAntialiasing == AntialiasingMode.None ? antialiasingWhenEnabled : cameraAntialiasing)
                : AntialiasingMode.None;
            cameraData.renderShadows = shadowsEnabled;
        }

        Volume[] volumes = Resources.FindObjectsOfTypeAll<Volume>();
        for (int volumeIndex = 0; volumeIndex < volumes.Length; volumeIndex++)
        {
            Volume volume = volumes[volumeIndex];
            if (volume == null || volume.gameObject.scene != scene)
                continue;

            VolumeProfile profile = volume.profile;
            if (profile != null &&
                profile.TryGet(out ScreenSpaceReflectionVolumeSettings reflectionSettings))
            {
                // Same rule as cameras: on restores the first-seen mode, or defaultReflectionMode
                // when that was Disabled; off forces Disabled.
                ScreenSpaceReflectionVolumeSettings.ReflectionMode originalMode = GetOriginalReflectionMode(reflectionSettings);
                reflectionSettings.mode.value = screenSpaceReflectionsEnabled
                    ? (originalMode == ScreenSpaceReflectionVolumeSettings.ReflectionMode.Disabled ? defaultReflectionMode : originalMode)
                    : ScreenSpaceReflectionVolumeSettings.ReflectionMode.Disabled;
            }
        }
    }

    /// <summary>
    /// The first lookup for a camera records its current value and later calls return that record,
    /// so values this class writes never become the remembered original.
    /// </summary>
    private static AntialiasingMode GetOriginalAntialiasing(UniversalAdditionalCameraData cameraData)
    {
        for (int index = 0; index < originalAntialiasing.Count; index++)
        {
            if (originalAntialiasing[index].Key == cameraData)
                return originalAntialiasing[index].Value;
        }

        AntialiasingMode mode = cameraData.antialiasing;
        originalAntialiasing.Add(new KeyValuePair<UniversalAdditionalCameraData, AntialiasingMode>(cameraData, mode));
        return mode;
    }

    /// <summary>
    /// Same first-seen cache as GetOriginalAntialiasing, keyed by the volume component.
    /// </summary>
    private static ScreenSpaceReflectionVolumeSettings.ReflectionMode GetOriginalReflectionMode(ScreenSpaceReflectionVolumeSettings reflectionSettings)
    {
        for (int index = 0; index < originalReflectionModes.Count; index++)
        {
            if (originalReflectionModes[index].Key == reflectionSettings)
                return originalReflectionModes[index].Value;
        }

        ScreenSpaceReflectionVolumeSettings.ReflectionMode mode = reflectionSettings.mode.value;
        originalReflectionModes.Add(new KeyValuePair<ScreenSpaceReflectionVolumeSettings, ScreenSpaceReflectionVolumeSettings.ReflectionMode>(reflectionSettings, mode));
        return mode;
    }

    /// <summary>
    /// Sets every SSR renderer feature in the configured renderer data to match the toggle;
    /// SetDirty is called only for data whose features actually changed.
    /// </summary>
    private static void ApplyRendererFeatures()
    {
        for (int rendererDataIndex = 0; rendererDataIndex < ssrRendererDataTargets.Length; rendererDataIndex++)
        {
            UniversalRendererData rendererData = ssrRendererDataTargets[rendererDataIndex];
            if (rendererData == null)
                continue;

            bool changed = false;
            List<ScriptableRendererFeature> rendererFeatures = rendererData.rendererFeatures;
            for (int featureIndex = 0; featureIndex < rendererFeatures.Count; featureIndex++)
            {
                if (!(rendererFeatures[featureIndex] is ScreenSpaceReflectionRendererFeature ssrFeature))
                    continue;

                if (ssrFeature.isActive != screenSpaceReflectionsEnabled)
                {
                    ssrFeature.SetActive(screenSpaceReflectionsEnabled);
                    changed = true;
                }
            }

            if (changed)
                rendererData.SetDirty();
        }
    }
}
