/*
 * Shows the player and AI opponents as dots on a UI minimap image. Start checks the references,
 * caches the AI cars from a controller, and gives each car a marker RectTransform. Update then
 * moves every marker once per frame. Each world position is first snapped to the nearest point on
 * the closed recorded track outline. The track data then converts it to 0–1 map coordinates, which
 * may be mirrored and are finally turned into an offset from the map's centre. Cars and markers
 * are paired only by list index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MinimapController : MonoBehaviour
{
    /// <summary>
    /// SetupMap assigns this to mapImage and replaces the sprite the image had; if it is left null,
    /// the image keeps its own sprite.
    /// </summary>
    [Header("MAP PNG")]
    [Tooltip(
        "Generated GarleZa_GeneratedTrackMap.png"
    )]
    public Sprite mapSprite;

    /// <summary>
    /// Supplies the world bounds, the padding and the recorded points; without it, Start skips all
    /// caching and Update does nothing.
    /// </summary>
    [Header("TRACK DATA")]
    [Tooltip(
        "Generated GarleZa_TrackData.asset"
    )]
    public TrackMapData trackData;

    [Header("PLAYER")]
    [Tooltip(
        "Your Porsche/player car."
    )]
    public Transform playerCar;

    [Header("UI")]
    [Tooltip(
        "The UI Image displaying the minimap."
    )]
    public Image mapImage;

    [Tooltip(
        "The red player marker."
    )]
    public RectTransform playerMarker;

    /// <summary>
    /// Entries are used first and in order. Null entries and the player marker are skipped, and any
    /// entries beyond the AI car count are never moved or shown.
    /// </summary>
    [Tooltip(
        "Optional AI marker Images, in AI car order. If left empty, small Image children under the map are reused; missing markers are created at runtime from the player marker."
    )]
    [SerializeField]
    private RectTransform[] aiMarkers = new RectTransform[0];

    [Header("AI OPPONENTS")]
    [Tooltip(
        "Optional explicit AI Controller. If empty, the controller with the most assigned AI cars is found in the loaded scene."
    )]
    [SerializeField]
    private AIController aiController;

    /// <summary>
    /// Applied only to clones made in CacheAIMarkers; explicit and reused markers keep their own
    /// colour.
    /// </summary>
    [Tooltip(
        "Tint used only for runtime-created AI markers."
    )]
    [SerializeField]
    private Color generatedAIMarkerColor = new Color(
        0.12f,
        0.72f,
        1.00f,
        1.00f
    );

    /// <summary>
    /// Mirroring is applied after normalisation as 1 − value, so 0.2 becomes 0.8; the padding is
    /// symmetric, so it is kept.
    /// </summary>
    [Header("OPTIONS")]
    [Tooltip(
        "Flip the map vertically if it appears upside down."
    )]
    public bool flipVertical;

    [Tooltip(
        "Flip the map horizontally if necessary."
    )]
    public bool flipHorizontal;

    /// <summary>
    /// Shows the player's latest normalised position in the Inspector and is overwritten every
    /// frame.
    /// </summary>
    [Header("DEBUG")]
    [SerializeField]
    private Vector2 normalizedMapPosition;

    /// <summary>
    /// Set only in Start, and only when all four required references are present.
    /// </summary>
    private RectTransform mapRect;
    /// <summary>
    /// Index i here is paired with index i of resolvedAIMarkers; the capacity of 20 matches the
    /// controller's twenty slots.
    /// </summary>
    private readonly List<Transform> aiCars = new List<Transform>(20);
    private readonly List<RectTransform> resolvedAIMarkers = new List<RectTransform>(20);

    private void Start()
    {
        SetupMap();

        if (
            trackData == null ||
            playerCar == null ||
            playerMarker == null ||
            mapImage == null
        )
            return;

        // Cars are cached before markers because the number of reused and cloned markers is capped
        // at the car count, and both marker steps need mapRect.
        mapRect = mapImage.rectTransform;
        CacheAICars();
        CacheAIMarkers();
    }

    /// <summary>
    /// Logs only the first missing reference, then stops; the sprite swap runs even when validation
    /// fails.
    /// </summary>
    private void SetupMap()
    {
        // Assign generated map image
        if (
            mapImage != null &&
            mapSprite != null
        )
        {
            mapImage.sprite = mapSprite;
        }

        // Validation
        if (trackData == null)
        {
            Debug.LogError(
                "MinimapController: Track Data is not assigned!"
            );

            return;
        }

        if (playerCar == null)
        {
            Debug.LogError(
                "MinimapController: Player Car is not assigned!"
            );

            return;
        }

        if (playerMarker == null)
        {
            Debug.LogError(
                "MinimapController: Player Marker is not assigned!"
            );

            return;
        }

        if (mapImage == null)
        {
            Debug.LogError(
                "MinimapController: Map Image is not assigned!"
            );

            return;
        }

        Debug.Log(
            "GARLEZA MINIMAP READY"
        );
    }

    private void Update()
    {
        if (
            playerCar == null ||
            trackData == null ||
            playerMarker == null ||
            mapImage == null
        )
            return;

        UpdatePlayerMarker();
        UpdateAIMarkers();
    }

    private void UpdatePlayerMarker()
    {
        // The car is snapped to the track before mapping, so the marker stays on the drawn line
        // even when the car leaves the road.
        normalizedMapPosition =
            GetNormalizedMapPosition(
                playerCar.position
            );

        PlaceMarker(
            playerMarker,
            normalizedMapPosition
        );
    }

    private void CacheAICars()
    {
        aiCars.Clear();

        // An assigned controller with no cars is replaced by a scene search; if the search finds
        // none, the list stays empty.
        if (aiController == null || CountAssignedCars(aiController) == 0)
            aiController = FindControllerWithMostCars();

        if (aiController == null)
            return;

        // Slot order decides the marker pairing, and a null slot shifts later cars down: if
        // aiCar02 is empty, aiCar03 uses marker index 1.
        AddAICar(aiController.aiCar01);
        AddAICar(aiController.aiCar02);
        AddAICar(aiController.aiCar03);
        AddAICar(aiController.aiCar04);
        AddAICar(aiController.aiCar05);
        AddAICar(aiController.aiCar06);
        AddAICar(aiController.aiCar07);
        AddAICar(aiController.aiCar08);
        AddAICar(aiController.aiCar09);
        AddAICar(aiController.aiCar10);
        AddAICar(aiController.aiCar11);
        AddAICar(aiController.aiCar12);
        AddAICar(aiController.aiCar13);
        AddAICar(aiController.aiCar14);
        AddAICar(aiController.aiCar15);
        AddAICar(aiController.aiCar16);
        AddAICar(aiController.aiCar17);
        AddAICar(aiController.aiCar18);
        AddAICar(aiController.aiCar19);
        AddAICar(aiController.aiCar20);
    }

    private AIController FindControllerWithMostCars()
    {
        // Inactive controllers are included. The strict comparison keeps the earlier controller on
        // a tie and returns null when every controller has zero cars.
        AIController[] controllers = FindObjectsByType<AIController>(FindObjectsInactive.Include);
        AIController result = null;
        int bestCount = 0;

        for (int i = 0; i < controllers.Length; i++)
        {
            int count = CountAssignedCars(controllers[i]);

            if (count > bestCount)
            {
                bestCount = count;
                result = controllers[i];
            }
        }

        return result;
    }

    /// <summary>
    /// Counts non-null slots only, so duplicates and the player car count here even though AddAICar
    /// later drops them.
    /// </summary>
    private static int CountAssignedCars(AIController controller)
    {
        if (controller == null)
            return 0;

        int count = 0;

        if (controller.aiCar01 != null) count++;
        if (controller.aiCar02 != null) count++;
        if (controller.aiCar03 != null) count++;
        if (controller.aiCar04 != null) count++;
        if (controller.aiCar05 != null) count++;
        if (controller.aiCar06 != null) count++;
        if (controller.aiCar07 != null) count++;
        if (controller.aiCar08 != null) count++;
        if (controller.aiCar09 != null) count++;
        if (controller.aiCar10 != null) count++;
        if (controller.aiCar11 != null) count++;
        if (controller.aiCar12 != null) count++;
        if (controller.aiCar13 != null) count++;
        if (controller.aiCar14 != null) count++;
        if (controller.aiCar15 != null) count++;
        if (controller.aiCar16 != null) count++;
        if (controller.aiCar17 != null) count++;
        if (controller.aiCar18 != null) count++;
        if (controller.aiCar19 != null) count++;
        if (controller.aiCar20 != null) count++;

        return count;
    }

    private void AddAICar(Transform car)
    {
        if (car != null && car != playerCar && !aiCars.Contains(car))
            aiCars.Add(car);
    }

    private void CacheAIMarkers()
    {
        // Markers come from three sources in this order: the serialized array, then small Image
        // children of the map, then clones of the player marker.
        resolvedAIMarkers.Clear();

        if (aiMarkers != null)
        {
            for (int i = 0; i < aiMarkers.Length; i++)
                AddAIMarker(aiMarkers[i]);
        }

        // Only direct children are scanned, and the scan stops as soon as every cached car has a
        // marker.
        for (int i = 0; i < mapRect.childCount && resolvedAIMarkers.Count < aiCars.Count; i++)
        {
            RectTransform child = mapRect.GetChild(i) as RectTransform;

            if (child == null || child == playerMarker || child.GetComponent<Image>() == null)
                continue;

            var size = child.rect.size;

            // The generated PNG is normally stretched to fill the map, so do not treat the very large
            // background Image as a car marker. Use only small marker-sized UI children.
            if (size.x <= 0f || size.y <= 0f || size.x > 64f || size.y > 64f)
                continue;

            AddAIMarker(child);
        }

        // Each pass adds one new clone, which AddAIMarker always accepts, so the loop runs exactly
        // as many times as cars still lack a marker.
        while (resolvedAIMarkers.Count < aiCars.Count && playerMarker != null)
        {
            RectTransform marker = Instantiate(playerMarker, mapRect, false);
            // With three markers already resolved, the next clone is named "Runtime AI Dot 04".
            marker.name = "Runtime AI Dot " + (resolvedAIMarkers.Count + 1).ToString("00");
            Image image = marker.GetComponent<Image>();

            if (image != null)
            {
                image.color = generatedAIMarkerColor;
                // Raycasts are turned off so the dots do not catch UI clicks.
                image.raycastTarget = false;
            }

            AddAIMarker(marker);
        }
    }

    private void AddAIMarker(RectTransform marker)
    {
        if (marker != null && marker != playerMarker && !resolvedAIMarkers.Contains(marker))
            resolvedAIMarkers.Add(marker);
    }

    private void UpdateAIMarkers()
    {
        // Cars or markers beyond the length of the shorter list are ignored.
        int markerCount = Mathf.Min(aiCars.Count, resolvedAIMarkers.Count);

        for (int i = 0; i < markerCount; i++)
        {
            Transform car = aiCars[i];
            RectTransform marker = resolvedAIMarkers[i];

            if (marker == null)
                continue;

            // A destroyed car compares equal to null under Unity's equality, so its marker is
            // hidden, as it is for an inactive car.
            bool active = car != null && car.gameObject.activeInHierarchy;

            // SetActive is called only when the state changes, not every frame.
            if (marker.gameObject.activeSelf != active)
                marker.gameObject.SetActive(active);

            if (!active)
                continue;

            PlaceMarker(marker, GetNormalizedMapPosition(car.position));
        }
    }

    private Vector2 GetNormalizedMapPosition(Vector3 worldPosition)
    {
        Vector3 mapPoint = GetNearestTrackPosition(worldPosition);
        Vector2 normalizedPosition = trackData.WorldToNormalized(mapPoint);

        if (flipHorizontal)
            normalizedPosition.x = 1f - normalizedPosition.x;

        if (flipVertical)
            normalizedPosition.y = 1f - normalizedPosition.y;

        return normalizedPosition;
    }

    private Vector3 GetNearestTrackPosition(Vector3 worldPosition)
    {
        // With fewer than two points there is no segment, so the raw world position is mapped
        // instead.
        Vector3[] points = trackData.recordedPoints;
        if (points == null || points.Length < 2)
            return worldPosition;

        // Only X and Z are used, so the track is treated as a flat outline.
        Vector2 point = new Vector2(worldPosition.x, worldPosition.z);
        Vector2 nearest = point;
        float bestDistanceSqr = float.PositiveInfinity;

        for (int i = 0; i < points.Length; i++)
        {
            Vector3 a3 = points[i];
            // The modulo wraps the last point back to the first, which treats the recording as a
            // closed loop.
            Vector3 b3 = points[(i + 1) % points.Length];
            Vector2 a = new Vector2(a3.x, a3.z);
            Vector2 segment = new Vector2(b3.x, b3.z) - a;
            float segmentLengthSqr = segment.sqrMagnitude;
            // The projection is clamped to the segment. For a=(0,0), b=(10,0), a car at (4,3)
            // gives t=0.4, the candidate (4,0) and a squared distance of 9; a car at (15,2) clamps
            // to t=1 and the candidate (10,0). Zero-length segments from repeated points use a
            // itself.
            float projection = segmentLengthSqr <= Mathf.Epsilon
                ? 0f
                : Mathf.Clamp01(Vector2.Dot(point - a, segment) / segmentLengthSqr);
            Vector2 candidate = a + segment * projection;
            float candidateDistanceSqr = (point - candidate).sqrMagnitude;

            if (candidateDistanceSqr < bestDistanceSqr)
            {
                bestDistanceSqr = candidateDistanceSqr;
                nearest = candidate;
            }
        }

        // The world Y is kept, though WorldToNormalized ignores it.
        return new Vector3(nearest.x, worldPosition.y, nearest.y);
    }

    private void PlaceMarker(
        RectTransform marker,
        Vector2 normalizedPosition
    )
    {
        // Converts 0–1 coordinates to an offset from the map centre: on a map 200 wide, x=0.75
        // gives 50 and x=0.5 gives 0. The marker lines up with the image when it is anchored at
        // the map's centre.
        float x =
            (normalizedPosition.x - 0.5f)
            * mapRect.rect.width;

        float y =
            (normalizedPosition.y - 0.5f)
            * mapRect.rect.height;

        marker.anchoredPosition =
            new Vector2(x, y);
    }
}
