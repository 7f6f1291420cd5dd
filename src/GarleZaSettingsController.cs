/*
 * Drives a Unity settings panel. Awake passes the inspector's scene names, renderer assets and
 * anti-aliasing mode to GarleZaGraphicsSettings, sets each assigned toggle to that class's current
 * value and wires it to the matching setter, then fills the resolution dropdown. The dropdown's
 * options and the supportedPresetModes list are filled together, so an option index selects the
 * monitor mode at the same index. A chosen resolution is saved in PlayerPrefs and applied again on
 * the next Awake. OnDestroy removes the listeners that Awake added.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

public sealed class GarleZaSettingsController : MonoBehaviour
{
    [Header("Settings Panel")]
    public GameObject settingsPanel;
    public Button closeButton;
    public Toggle ssrToggle;
    public Toggle antiAliasingToggle;
    public Toggle shadowsToggle;
    public Toggle performanceModeToggle;
    public Dropdown resolutionDropdown;
    public Text resolutionCaption;
    public Button logoutButton;
    public LeaderboardUI leaderboardUI;

    [Header("Scenes Affected By These Settings")]
    [Tooltip("Only these loaded scenes receive the camera and volume settings. Use the exact scene names, without file extensions.")]
    public string[] managedSceneNames = new[]
    {
        "MainMenu",
        "LoadingScreen",
        "SampleScene",
        "Spa - Francorchamps",
        "Spa - Francorchamps - Ferrari",
        "Spa - Francorchamps - BMW M4 GT3",
        "Spa - Francorchamps - Bandai Supra GT500"
    };

    [Tooltip("Renderer data assets used by the managed scenes. The PC renderer already contains URP's Screen Space Reflection feature.")]
    public UniversalRendererData[] ssrRendererDataTargets;

    [Tooltip("Used only for cameras that had anti-aliasing disabled in their scene setup.")]
    public AntialiasingMode antialiasingWhenEnabled = AntialiasingMode.SubpixelMorphologicalAntiAliasing;

    /// <summary>
    /// Holds the chosen monitor mode for each dropdown option, in the same order as the options. It
    /// is cleared and refilled by SetupResolutionDropdown, and its capacity of 4 matches the four
    /// presets.
    /// </summary>
    private readonly List<Resolution> supportedPresetModes = new List<Resolution>(4);

    void Awake()
    {
        // Configure runs before any toggle reads its initial value from GarleZaGraphicsSettings
        // below.
        GarleZaGraphicsSettings.Configure(managedSceneNames, ssrRendererDataTargets, antialiasingWhenEnabled);

        // The panel starts hidden, and OpenSettings is what shows it.
        if (settingsPanel != null) settingsPanel.SetActive(false);
        if (closeButton != null) closeButton.onClick.AddListener(CloseSettings);

        // Falls back to a LeaderboardUI found in the loaded scenes, so Logout can still return to
        // account creation when none is assigned. It stays null if none exists.
        if (leaderboardUI == null) leaderboardUI = FindAnyObjectByType<LeaderboardUI>();

        if (settingsPanel != null && logoutButton == null)
        {
            // Looks for a child with the same name that the generated button gets, so an existing
            // button is reused instead of a second one being built.
            Transform existing = settingsPanel.transform.Find("Account Logout Button");
            if (existing != null) logoutButton = existing.GetComponent<Button>();
            
            if (logoutButton == null)
            {
                GameObject buttonObject = new GameObject("Account Logout Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                buttonObject.transform.SetParent(settingsPanel.transform, false);
                RectTransform rect = buttonObject.GetComponent<RectTransform>();
                // Anchors the button to the bottom centre of the panel and places its centre 35
                // units above the bottom edge, with a size of 210 by 42.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 35f);
                rect.sizeDelta = new Vector2(210f, 42f);
                
                Image image = buttonObject.GetComponent<Image>();
                image.color = new Color(0.72f, 0.15f, 0.12f, 1f);
                
                logoutButton = buttonObject.GetComponent<Button>();
                logoutButton.targetGraphic = image;

                // The label's anchors span 0 to 1 with zero offsets, so the text fills the whole
                // button and MiddleCenter alignment centres it.
                GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
                labelObject.transform.SetParent(buttonObject.transform, false);
                RectTransform labelRect = labelObject.GetComponent<RectTransform>();
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;
                
                Text text = labelObject.GetComponent<Text>();
                text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                text.text = "LOG OUT";
                text.fontSize = 17;
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
            }
        }

        // The listener is added only once the button is known, whether it was assigned, found or
        // built.
        if (logoutButton != null) logoutButton.onClick.AddListener(Logout);

        if (ssrToggle != null)
        {
            // SetIsOnWithoutNotify changes the displayed state without raising onValueChanged, so
            // syncing the UI does not call the setter back.
            ssrToggle.SetIsOnWithoutNotify(GarleZaGraphicsSettings.ScreenSpaceReflectionsEnabled);
            ssrToggle.onValueChanged.AddListener(GarleZaGraphicsSettings.SetScreenSpaceReflectionsEnabled);
        }

        if (antiAliasingToggle != null)
        {
            antiAliasingToggle.SetIsOnWithoutNotify(GarleZaGraphicsSettings.AntiAliasingEnabled);
            antiAliasingToggle.onValueChanged.AddListener(GarleZaGraphicsSettings.SetAntiAliasingEnabled);
        }

        if (shadowsToggle != null)
        {
            shadowsToggle.SetIsOnWithoutNotify(GarleZaGraphicsSettings.ShadowsEnabled);
            shadowsToggle.onValueChanged.AddListener(GarleZaGraphicsSettings.SetShadowsEnabled);
        }

        if (performanceModeToggle != null)
        {
            performanceModeToggle.SetIsOnWithoutNotify(GarleZaGraphicsSettings.PerformanceModeEnabled);
            performanceModeToggle.onValueChanged.AddListener(GarleZaGraphicsSettings.SetPerformanceModeEnabled);
        }

        SetupResolutionDropdown();
    }

    IEnumerator Start()
    {
        // Calls ApplyPerformanceMode once per frame until it returns true, for at most 10
        // attempts, then stops either way.
        for (int i = 0; i < 10; i++)
        {
            if (GarleZaGraphicsSettings.ApplyPerformanceMode()) yield break;
            yield return null;
        }
    }

    void OnDestroy()
    {
        // Passing the same static method group builds an equal delegate, so RemoveListener removes
        // the one added in Awake.
        if (closeButton != null) closeButton.onClick.RemoveListener(CloseSettings);
        if (logoutButton != null) logoutButton.onClick.RemoveListener(Logout);
        if (ssrToggle != null) ssrToggle.onValueChanged.RemoveListener(GarleZaGraphicsSettings.SetScreenSpaceReflectionsEnabled);
        if (antiAliasingToggle != null) antiAliasingToggle.onValueChanged.RemoveListener(GarleZaGraphicsSettings.SetAntiAliasingEnabled);
        if (shadowsToggle != null) shadowsToggle.onValueChanged.RemoveListener(GarleZaGraphicsSettings.SetShadowsEnabled);
        if (performanceModeToggle != null) performanceModeToggle.onValueChanged.RemoveListener(GarleZaGraphicsSettings.SetPerformanceModeEnabled);
        if (resolutionDropdown != null) resolutionDropdown.onValueChanged.RemoveListener(OnResolutionSelected);
    }

    void Logout()
    {
        // Calls the service first, then hides the panel, then shows account creation. Each step is
        // skipped if its target is null.
        if (LeaderboardService.Instance != null) LeaderboardService.Instance.RevokeAndLogout();
        if (settingsPanel != null) settingsPanel.SetActive(false);
        if (leaderboardUI != null) leaderboardUI.ShowCreateAccount();
    }

    public void OpenSettings()
    {
        if (settingsPanel != null) settingsPanel.SetActive(true);
    }

    public void CloseSettings()
    {
        if (settingsPanel != null) settingsPanel.SetActive(false);
    }

    private void SetupResolutionDropdown()
    {
        if (resolutionDropdown == null) return;

        if (resolutionCaption != null) resolutionDropdown.captionText = resolutionCaption;

        // The options and supportedPresetModes are both cleared here so their indices stay aligned
        // when refilled.
        resolutionDropdown.ClearOptions();
        supportedPresetModes.Clear();

        Resolution[] monitorModes = Screen.resolutions;
        AddSupportedPreset(monitorModes, 1280, 720, "720p");
        AddSupportedPreset(monitorModes, 1920, 1080, "1080p");
        AddSupportedPreset(monitorModes, 2560, 1440, "1440p");
        AddSupportedPreset(monitorModes, 3840, 2160, "4K");

        // If the monitor reports none of the four sizes, the dropdown is disabled and the caption
        // explains why. No resolution is applied in that case.
        if (supportedPresetModes.Count == 0)
        {
            resolutionDropdown.interactable = false;
            if (resolutionCaption != null) resolutionCaption.text = "No supported resolutions";
            return;
        }

        resolutionDropdown.interactable = true;

        // Setting value while no listener is attached only moves the selection. Because
        // OnResolutionSelected is attached afterwards, this initial selection does not apply a
        // resolution.
        int selectedIndex = FindSavedOrCurrentResolution();
        resolutionDropdown.value = selectedIndex;
        resolutionDropdown.RefreshShownValue();

        resolutionDropdown.onValueChanged.AddListener(OnResolutionSelected);

        int savedWidth, savedHeight;
        // The saved size is applied only if it is still offered. For example, a saved 3840x2160 on
        // a monitor without a 4K mode is ignored, and the screen stays as it is.
        if (TryGetSavedResolution(out savedWidth, out savedHeight))
        {
            for (int i = 0; i < supportedPresetModes.Count; i++)
            {
                Resolution saved = supportedPresetModes[i];
                if (saved.width == savedWidth && saved.height == savedHeight)
                {
                    ApplyResolution(saved);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Adds one selectable entry per standard preset, picking the available
    /// monitor mode with the highest refresh rate for that resolution.
    /// </summary>
    private void AddSupportedPreset(Resolution[] monitorModes, int width, int height, string label)
    {
        bool found = false;
        Resolution best = default;
        for (int i = 0; i < monitorModes.Length; i++)
        {
            Resolution mode = monitorModes[i];
            if (mode.width != width || mode.height != height) continue;
            // The first match is always taken, and later matches replace it only with a strictly
            // higher refresh rate. For example, with 1920x1080 modes at 60, 144 and 120 Hz, the
            // 144 Hz mode is picked.
            if (!found || mode.refreshRateRatio.value > best.refreshRateRatio.value)
            {
                best = mode;
                found = true;
            }
        }

        if (!found) return;

        // Adding the mode and its label together keeps the list index and the option index equal.
        supportedPresetModes.Add(best);
        resolutionDropdown.options.Add(new Dropdown.OptionData(label));
    }

    private static bool TryGetSavedResolution(out int width, out int height)
    {
        width = PlayerPrefs.GetInt("GarleZa.Settings.ResolutionWidth", 0);
        height = PlayerPrefs.GetInt("GarleZa.Settings.ResolutionHeight", 0);
        // A missing key returns 0, so any saved value of 0 or less counts as nothing saved.
        return width > 0 && height > 0;
    }

    /// <summary>
    /// Uses the last saved preset if it is still offered on this screen;
    /// otherwise falls back to the preset matching the current screen resolution,
    /// or the first available one.
    /// </summary>
    private int FindSavedOrCurrentResolution()
    {
        int savedWidth, savedHeight;
        if (TryGetSavedResolution(out savedWidth, out savedHeight))
        {
            for (int i = 0; i < supportedPresetModes.Count; i++)
            {
                if (supportedPresetModes[i].width == savedWidth && supportedPresetModes[i].height == savedHeight)
                    return i;
            }
        }

        // Checks the window size and then the monitor's current mode for each preset in turn, so
        // the earliest preset that matches either one wins.
        for (int i = 0; i < supportedPresetModes.Count; i++)
        {
            Resolution mode = supportedPresetModes[i];
            if (mode.width == Screen.width && mode.height == Screen.height) return i;
            if (mode.width == Screen.currentResolution.width && mode.height == Screen.currentResolution.height) return i;
        }

        // Index 0 is always valid here, because the caller returns earlier when no preset was
        // added.
        return 0;
    }

    private void OnResolutionSelected(int index)
    {
        // Ignores out-of-range indices from the dropdown instead of throwing.
        if (index < 0 || index >= supportedPresetModes.Count) return;
        ApplyResolution(supportedPresetModes[index]);
    }

    private static void ApplyResolution(Resolution mode)
    {
        // Saves the refresh ratio as well as the size. PlayerPrefs.Save writes it to disk before
        // the resolution change.
        PlayerPrefs.SetInt("GarleZa.Settings.ResolutionWidth", mode.width);
        PlayerPrefs.SetInt("GarleZa.Settings.ResolutionHeight", mode.height);
        PlayerPrefs.SetInt("GarleZa.Settings.RefreshNumerator", (int)mode.refreshRateRatio.numerator);
        PlayerPrefs.SetInt("GarleZa.Settings.RefreshDenominator", (int)mode.refreshRateRatio.denominator);
        PlayerPrefs.Save();
        // Keeps the current fullScreenMode and changes only the size and refresh rate.
        Screen.SetResolution(mode.width, mode.height, Screen.fullScreenMode, mode.refreshRateRatio);
    }
}
