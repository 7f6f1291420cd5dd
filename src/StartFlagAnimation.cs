/*
 * Draws a screen-covering checkered flag on its own overlay canvas and moves it across the view
 * over a caller-chosen time. Play calls BuildFlag, which sizes the flag from the screen, works out
 * the start and end positions and the progress at which the flag covers the view, and then creates
 * the texture, cloth strips and pole. On each frame, UpdateCloth ripples the strips and
 * UpdateSweep moves and tilts the whole flag. The caller's callback fires once, at the cover
 * point. DestroyFlag removes everything when the sweep ends, before each rebuild, and when the
 * component is disabled or destroyed.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a clean screen-covering checkered flag and waves it from one side of
/// the player's grid view to the other. The checkers use near-black and white.
/// Motion runs in unscaled real time so it still plays while gameplay time
/// remains frozen before the race begins.
/// </summary>
[DisallowMultipleComponent]
public sealed class StartFlagAnimation : MonoBehaviour
{
    /// <summary>
    /// Flag height as a multiple of screen height; values above 1 leave margin past the top and
    /// bottom edges.
    /// </summary>
    [Header("SCREEN SWEEP"), Range(0.5f, 1.5f)]
    public float screenHeightCoverage = 1.2f;

    [Min(1f)]
    public float flagAspectRatio = 1.8f;

    /// <summary>
    /// Used only when Play is given a duration of zero or less.
    /// </summary>
    [Min(0.5f)]
    public float sweepDuration = 2.2f;

    /// <summary>
    /// Fraction of flag height used as the largest ripple offset; 0.025 on a 1296-pixel-tall flag
    /// gives 32.4.
    /// </summary>
    [Header("WAVE"), Range(0f, 0.1f)]
    public float waveAmplitude = 0.025f;

    [Min(0.1f)]
    public float clothWaveSpeed = 5.5f;

    /// <summary>
    /// Peak tilt of the whole flag, in degrees.
    /// </summary>
    [Range(0f, 3f)]
    public float flagSwingAngle = 0.5f;

    [Min(0.1f)]
    public float flagSwingSpeed = 4.5f;

    /// <summary>
    /// These also give the texture size, one texel per checker, and the number of cloth strips.
    /// </summary>
    const int CheckerColumns = 8;
    const int CheckerRows = 5;

    GameObject activeFlagRoot;
    RectTransform flagRect;
    /// <summary>
    /// Indexed outward from the pole; the base positions let UpdateCloth add fresh offsets each
    /// frame without the strips drifting.
    /// </summary>
    RectTransform[] clothColumns;
    Vector2[] columnBasePositions;
    Texture2D checkeredTexture;

    float flagWidth;
    float flagHeight;
    float flagWaveAmplitude;
    float sweepStartX;
    float sweepEndX;
    /// <summary>
    /// Sweep progress, from 0 to 1, at which the flag is centred on screen and fully covers it.
    /// </summary>
    float fullCoverProgress;

    public IEnumerator Play(Camera cameraToUse, float duration, Action onFullScreenCover)
    {
        if (cameraToUse == null)
        {
            Debug.LogWarning("StartFlagAnimation: No gameplay camera was available.", this);
            yield break;
        }

        // For example, a duration of 0 uses sweepDuration 2.2, and a duration of 0.3 is raised to
        // 0.5.
        duration = Mathf.Max(0.5f, duration > 0f ? duration : sweepDuration);
        BuildFlag();

        if (activeFlagRoot == null || flagRect == null)
        {
            yield break;
        }

        float elapsed = 0f;
        bool notifiedFullCover = false;

        UpdateSweep(0f, 0f);

        while (elapsed < duration)
        {
            // Unscaled time keeps the sweep moving while Time.timeScale is zero.
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);

            UpdateCloth(elapsed);

            // On the first frame that reaches the cover point, the flag is placed exactly at
            // fullCoverProgress, so the callback sees full coverage even after a long frame; later
            // frames use the real progress.
            if (!notifiedFullCover && progress >= fullCoverProgress)
            {
                UpdateSweep(fullCoverProgress, elapsed);
                notifiedFullCover = true;

                if (onFullScreenCover != null)
                {
                    onFullScreenCover();
                }
            }
            else
            {
                UpdateSweep(progress, elapsed);
            }

            yield return null;
        }

        // If the coroutine is stopped before this line, the overlay stays until this component is
        // disabled or destroyed.
        DestroyFlag();
    }

    void BuildFlag()
    {
        // Clearing any previous flag first keeps repeated Play calls from stacking overlays.
        DestroyFlag();

        float screenWidth = Mathf.Max(1f, Screen.width);
        float screenHeight = Mathf.Max(1f, Screen.height);

        // The flag is larger than the screen's exact edge-to-edge dimensions, so
        // the player's whole gameplay view is completely covered during the
        // sweep, even with a narrower screen.
        flagHeight = screenHeight * screenHeightCoverage;
        // Example on a 1920×1080 screen: the height is 1296, and the width is the larger of 2332.8
        // and 2150.4, which is 2332.8.
        flagWidth = Mathf.Max(flagHeight * flagAspectRatio, screenWidth * 1.12f);
        flagWaveAmplitude = flagHeight * waveAmplitude;

        float offscreenDistance = screenWidth * 0.5f;
        // The start puts the flag's left edge at 3409.44 − 2332.8 = 1076.64, past the right edge
        // at 960; the end puts the pole at about −1146.6, past −960.
        sweepStartX = offscreenDistance + flagWidth * 1.05f;
        sweepEndX = -offscreenDistance - flagWidth * 0.08f;

        float sweepDistance = sweepStartX - sweepEndX;
        // At this progress the pivot x is flagWidth/2, so the cloth spans −w/2 to w/2 around the
        // centre; in the example, (3409.44 − 1166.4) / 4556.064 ≈ 0.49.
        fullCoverProgress = sweepDistance > 0f
            ? Mathf.Clamp01((sweepStartX - flagWidth * 0.5f) / sweepDistance)
            : 0.5f;

        activeFlagRoot = new GameObject(
            "Checkered Flag Screen Overlay",
            typeof(RectTransform),
            typeof(Canvas));

        Canvas flagCanvas = activeFlagRoot.GetComponent<Canvas>();
        flagCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        flagCanvas.overrideSorting = true;
        // The highest sorting order on an override canvas draws the flag over other overlay
        // canvases.
        flagCanvas.sortingOrder = short.MaxValue;

        GameObject flagObject = new GameObject(
            "Waving Checkered Flag",
            typeof(RectTransform));

        flagObject.transform.SetParent(activeFlagRoot.transform, false);
        flagRect = flagObject.GetComponent<RectTransform>();

        // The pole sits at the flag's right edge, which is its pivot, while
        // the cloth extends to the left.
        flagRect.anchorMin = new Vector2(0.5f, 0.5f);
        flagRect.anchorMax = new Vector2(0.5f, 0.5f);
        flagRect.pivot = new Vector2(1f, 0.5f);
        flagRect.sizeDelta = new Vector2(flagWidth, flagHeight);

        CreateCheckeredTexture();
        CreateClothColumns();
        CreatePole();
    }

    void CreateCheckeredTexture()
    {
        checkeredTexture = new Texture2D(CheckerColumns, CheckerRows, TextureFormat.RGBA32, false);
        checkeredTexture.name = "Runtime Black And White Checkers";
        // Point filtering keeps each texel a hard-edged square when it is stretched.
        checkeredTexture.filterMode = FilterMode.Point;
        checkeredTexture.wrapMode = TextureWrapMode.Clamp;

        Color32[] pixels = new Color32[CheckerColumns * CheckerRows];
        Color32 black = new Color32(6, 8, 10, 255);
        Color32 white = new Color32(255, 255, 255, 255);

        for (int y = 0; y < CheckerRows; y++)
        {
            for (int x = 0; x < CheckerColumns; x++)
            {
                // The parity of x + y alternates colours along both rows and columns, so the texel
                // at (0, 0) is dark.
                pixels[y * CheckerColumns + x] = ((x + y) % 2 == 0) ? black : white;
            }
        }

        checkeredTexture.SetPixels32(pixels);
        // The second argument drops the CPU-side copy after upload, so the pixels cannot be read
        // back afterwards.
        checkeredTexture.Apply(false, true);
    }

    void CreateClothColumns()
    {
        clothColumns = new RectTransform[CheckerColumns];
        columnBasePositions = new Vector2[CheckerColumns];

        float columnWidth = flagWidth / CheckerColumns;

        // A tiny overlap prevents hairline cracks from appearing between the
        // segmented cloth columns while they move.
        float overlapWidth = Mathf.Max(3f, columnWidth * 0.08f);

        for (int i = 0; i < CheckerColumns; i++)
        {
            GameObject column = new GameObject(
                "Flag Cloth Column " + i,
                typeof(RectTransform),
                typeof(RawImage));

            column.transform.SetParent(flagRect, false);

            RectTransform columnRect = column.GetComponent<RectTransform>();

            // Every column is anchored at the pole edge and offset leftwards
            // by its index.
            columnRect.anchorMin = new Vector2(1f, 0.5f);
            columnRect.anchorMax = new Vector2(1f, 0.5f);
            columnRect.pivot = new Vector2(1f, 0.5f);
            columnRect.sizeDelta = new Vector2(columnWidth + overlapWidth, flagHeight);
            // Strip 0 sits at the pole and strip 7 at 7 × 291.6 = 2041.2 to its left in the
            // example.
            columnRect.anchoredPosition = new Vector2(-i * columnWidth, 0f);

            RawImage rawImage = column.GetComponent<RawImage>();
            rawImage.texture = checkeredTexture;

            // Each vertical strip samples a different UV slice of the checker
            // texture. They move independently, rotating the cloth like a flag.
            rawImage.uvRect = new Rect(i / (float)CheckerColumns, 0f, 1f / CheckerColumns, 1f);
            rawImage.raycastTarget = false;

            clothColumns[i] = columnRect;
            columnBasePositions[i] = columnRect.anchoredPosition;
        }
    }

    void CreatePole()
    {
        GameObject pole = new GameObject(
            "Flag Pole",
            typeof(RectTransform),
            typeof(Image));

        pole.transform.SetParent(flagRect, false);

        RectTransform poleRect = pole.GetComponent<RectTransform>();
        poleRect.anchorMin = new Vector2(1f, 0.5f);
        poleRect.anchorMax = new Vector2(1f, 0.5f);
        poleRect.pivot = new Vector2(0.5f, 0.5f);
        poleRect.sizeDelta = new Vector2(
            Mathf.Max(8f, flagHeight * 0.025f),
            flagHeight * 1.12f);
        // Centred on the flag's right edge, and 1.12 times as tall, so it sticks out above and
        // below the cloth.
        poleRect.anchoredPosition = Vector2.zero;

        Image poleImage = pole.GetComponent<Image>();
        poleImage.color = new Color(0.08f, 0.09f, 0.1f, 1f);
        poleImage.raycastTarget = false;
    }

    void UpdateCloth(float elapsed)
    {
        if (clothColumns == null)
        {
            return;
        }

        for (int i = 0; i < clothColumns.Length; i++)
        {
            RectTransform column = clothColumns[i];

            if (column == null)
            {
                continue;
            }

            // The farther a strip is from the pole, the stronger its offset and
            // rotation. The phase shift causes the edge to ripple across screen.
            float distanceFromPole = (i + 1f) / CheckerColumns;
            // The phase lag is 2.5π per full width, so the strips are out of step and form a
            // travelling wave.
            float phase = elapsed * clothWaveSpeed - distanceFromPole * Mathf.PI * 2.5f;
            float trailingAmplitude = flagWaveAmplitude * distanceFromPole;

            float depthOffset = Mathf.Sin(phase) * trailingAmplitude * 0.18f;
            float verticalOffset = Mathf.Cos(phase) * trailingAmplitude;

            column.anchoredPosition = columnBasePositions[i] + new Vector2(depthOffset, verticalOffset);
            column.localRotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.Sin(phase) * distanceFromPole * 0.6f);
        }
    }

    void UpdateSweep(float progress, float elapsed)
    {
        if (flagRect == null)
        {
            return;
        }

        // A progress of 0 gives sweepStartX and a progress of 1 gives sweepEndX.
        flagRect.anchoredPosition = new Vector2(
            Mathf.Lerp(sweepStartX, sweepEndX, progress),
            0f);

        // The tilt oscillates over time and stays within ±flagSwingAngle degrees.
        float flagSwing = Mathf.Sin(elapsed * flagSwingSpeed) * flagSwingAngle;
        flagRect.localRotation = Quaternion.Euler(0f, 0f, flagSwing);
    }

    void DestroyFlag()
    {
        if (activeFlagRoot != null)
        {
            // Destroying the root also removes the strips and pole beneath it; the texture is a
            // separate object and needs its own Destroy.
            Destroy(activeFlagRoot);
        }

        if (checkeredTexture != null)
        {
            Destroy(checkeredTexture);
        }

        // Nulling the references makes UpdateCloth and UpdateSweep return early if they are called
        // afterwards.
        activeFlagRoot = null;
        flagRect = null;
        clothColumns = null;
        columnBasePositions = null;
        checkeredTexture = null;
    }

    void OnDisable()
    {
        // Disabling the component mid-sweep removes the overlay instead of leaving it on screen.
        DestroyFlag();
    }

    void OnDestroy()
    {
        DestroyFlag();
    }
}
