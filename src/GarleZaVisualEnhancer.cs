/*
 * On Awake, sets up a directional light as the sun and a global post-processing volume from the
 * inspector values. The two parts are independent: a missing light only skips lighting, and a
 * missing volume only skips post-processing. With auto-find on, the first matching object found is
 * used and a global volume is created if none exists. The profile's tonemapping, color, bloom,
 * vignette, film grain and white balance components are added when absent and overwritten on every
 * Awake.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class GarleZaVisualEnhancer : MonoBehaviour
{
    [Header("AUTO SETUP")]
    public bool autoFindDirectionalLight = true;
    public bool autoFindOrCreateGlobalVolume = true;

    [Header("SUN / DIRECTIONAL LIGHT")]
    public Color sunlightColor = new Color(1f, 0.94f, 0.84f);
    [Range(0f, 8f)] public float sunlightIntensity = 1.35f;
    public Vector3 sunlightRotation = new Vector3(50f, -30f, 0f);

    [Header("SHADOWS")]
    public LightShadows shadowType = LightShadows.Soft;
    [Range(0f, 2f)] public float shadowStrength = 0.85f;

    [Header("EXPOSURE")]
    [Range(-2f, 2f)] public float exposure = 0.15f;

    [Header("COLOR")]
    [Range(-100f, 100f)] public float contrast = 18f;
    [Range(-100f, 100f)] public float saturation = 8f;

    [Header("BLOOM")]
    public bool enableBloom = true;
    [Range(0f, 2f)] public float bloomIntensity = 0.12f;
    [Range(0f, 1f)] public float bloomThreshold = 0.9f;

    [Header("VIGNETTE")]
    public bool enableVignette = true;
    [Range(0f, 1f)] public float vignetteIntensity = 0.12f;
    [Range(0f, 1f)] public float vignetteSmoothness = 0.65f;

    [Header("FILM GRAIN")]
    public bool enableFilmGrain = false;
    [Range(0f, 1f)] public float filmGrainIntensity = 0.04f;

    [Header("WHITE BALANCE")]
    [Range(-100f, 100f)] public float temperature = 2f;
    [Range(-100f, 100f)] public float tint = 1f;

    /// <summary>
    /// Inspector-assigned targets; auto-find replaces them only when it finds a match, so with no
    /// directional light in the scene the assigned one is still used.
    /// </summary>
    [SerializeField] Light directionalLight;
    [SerializeField] Volume globalVolume;
    VolumeProfile profile;

    void Awake()
    {
        SetupLighting();
        SetupPostProcessing();
    }

    void SetupLighting()
    {
        if (autoFindDirectionalLight)
        {
            // FindObjectsSortMode.None gives no defined order, so with several directional lights
            // any one of them may be picked.
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type == LightType.Directional)
                {
                    directionalLight = light;
                    break;
                }
            }
        }

        // With auto-find off, the light assigned in the inspector is used.
        if (directionalLight == null)
        {
            Debug.LogWarning("GarleZaVisualEnhancer: No Directional Light found.");
            return;
        }

        directionalLight.transform.rotation = Quaternion.Euler(sunlightRotation);
        directionalLight.color = sunlightColor;
        directionalLight.intensity = sunlightIntensity;

        directionalLight.shadows = shadowType;
        directionalLight.shadowStrength = shadowStrength;
        // These bias values are fixed rather than inspector fields and overwrite the light's own.
        directionalLight.shadowBias = 0.05f;
        directionalLight.shadowNormalBias = 0.4f;

        Debug.Log("GarleZa lighting enhanced.");
    }

    void SetupPostProcessing()
    {
        if (autoFindOrCreateGlobalVolume)
        {
            foreach (Volume volume in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                if (volume.isGlobal)
                {
                    globalVolume = volume;
                    break;
                }
            }

            // Only reached when auto-find is on and no global volume exists among loaded objects.
            if (globalVolume == null)
            {
                GameObject volumeObject = new GameObject("GarleZa Global Volume");
                globalVolume = volumeObject.AddComponent<Volume>();
                globalVolume.isGlobal = true;
                Debug.Log("GarleZaVisualEnhancer created a Global Volume.");
            }
        }

        if (globalVolume == null)
        {
            Debug.LogWarning("GarleZaVisualEnhancer: No Global Volume available.");
            return;
        }

        // A null profile gets a new in-memory VolumeProfile so the overrides below have somewhere
        // to go.
        profile = globalVolume.profile;
        if (profile == null)
        {
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            globalVolume.profile = profile;
        }

        SetupTonemapping();
        SetupColorAdjustments();
        SetupBloom();
        SetupVignette();
        SetupFilmGrain();
        SetupWhiteBalance();

        // Full weight makes this volume's overrides blend at full strength.
        globalVolume.weight = 1f;
        Debug.Log("GarleZa post-processing enhanced.");
    }

    /// <summary>
    /// Each Setup method reuses the component already in the profile or adds one with all overrides
    /// enabled, then sets values through Override, which also marks each parameter as overridden.
    /// </summary>
    void SetupTonemapping()
    {
        if (!profile.TryGet(out Tonemapping tonemapping))
            tonemapping = profile.Add<Tonemapping>(true);

        tonemapping.mode.Override(TonemappingMode.ACES);
    }

    void SetupColorAdjustments()
    {
        if (!profile.TryGet(out ColorAdjustments colorAdjustments))
            colorAdjustments = profile.Add<ColorAdjustments>(true);

        colorAdjustments.postExposure.Override(exposure);
        colorAdjustments.contrast.Override(contrast);
        colorAdjustments.saturation.Override(saturation);
    }

    void SetupBloom()
    {
        if (!profile.TryGet(out Bloom bloom))
            bloom = profile.Add<Bloom>(true);

        // active only toggles the component; intensity, threshold and the fixed scatter are
        // written even when bloom is off, so turning it on later uses these values.
        bloom.active = enableBloom;
        bloom.intensity.Override(bloomIntensity);
        bloom.threshold.Override(bloomThreshold);
        bloom.scatter.Override(0.65f);
    }

    void SetupVignette()
    {
        if (!profile.TryGet(out Vignette vignette))
            vignette = profile.Add<Vignette>(true);

        // As with bloom, values are written even while the vignette is disabled.
        vignette.active = enableVignette;
        vignette.intensity.Override(vignetteIntensity);
        vignette.smoothness.Override(vignetteSmoothness);
    }

    void SetupFilmGrain()
    {
        if (!profile.TryGet(out FilmGrain filmGrain))
            filmGrain = profile.Add<FilmGrain>(true);

        // Film grain is off by default, but its intensity and fixed response are still written.
        filmGrain.active = enableFilmGrain;
        filmGrain.intensity.Override(filmGrainIntensity);
        filmGrain.response.Override(0.8f);
    }

    void SetupWhiteBalance()
    {
        if (!profile.TryGet(out WhiteBalance whiteBalance))
            whiteBalance = profile.Add<WhiteBalance>(true);

        // Temperature and tint are overridden unconditionally; there is no enable switch for white
        // balance.
        whiteBalance.temperature.Override(temperature);
        whiteBalance.tint.Override(tint);
    }
}
