using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif

/// <summary>
/// Records the player's path over one lap and renders it as a white outline on a transparent square
/// texture.
/// </summary>
public class TrackMapGenerator : MonoBehaviour
{
    [Header("REFERENCES")]
    [Tooltip("Your player car.")]
    public Transform playerCar;

    [Tooltip("Entire Nürburgring GP track root. Drag 'nurb' here.")]
    public Transform track;

    [Tooltip("Optional reset button.")]
    public Button resetButton;

    [Header("RECORDING")]
    [Range(0.05f, 1f)]
    public float recordInterval = 0.15f;

    public float minimumDistance = 0.75f;

    [Header("LAP DETECTION")]
    public float finishDistance = 15f;

    public float minimumLapTime = 30f;

    [Header("GENERATED MAP")]
    [Tooltip("PNG resolution.")]
    public int mapResolution = 1024;

    [Range(1, 20)]
    public int lineThickness = 6;

    [Range(0.01f, 0.3f)]
    public float mapPadding = 0.08f;

    public string mapFileName = "GarleZa_GeneratedTrackMap.png";

    public string dataFileName = "GarleZa_TrackData.asset";

    public string outputFolder = "Assets/GeneratedTrackMap";

    [Header("RECORDED DATA")]
    public List<Vector3> recordedPoints = new List<Vector3>();

    [Header("STATUS")]
    [SerializeField] private bool isRecording;
    [SerializeField] private bool lapCompleted;
    [SerializeField] private int recordedPointCount;
    [SerializeField] private float lapTime;

    private float recordTimer;

    private Vector3 startingPosition;
    private Vector3 lastRecordedPosition;

    private float minX;
    private float maxX;

    private float minZ;
    private float maxZ;

    private void Start()
    {
        if (resetButton != null)
            resetButton.onClick.AddListener(ResetRecording);

        Debug.Log(
            "GARLEZA TRACK MAP GENERATOR READY\n" +
            "Press R to start recording."
        );
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.R))
        {
            if (isRecording)
                StopRecording();
            else
                StartRecording();
        }

        if (!isRecording)
            return;

        // The lap timer advances every frame; the sample timer triggers at most one sample per
        // frame once it reaches the interval.
        lapTime += Time.deltaTime;
        recordTimer += Time.deltaTime;

        if (recordTimer >= recordInterval)
        {
            RecordPosition();

            // The timer resets to zero instead of subtracting the interval, so any overshoot is
            // lost and samples can drift later.
            recordTimer = 0f;
        }

        CheckForLapCompletion();
    }

    public void StartRecording()
    {
        if (playerCar == null)
        {
            Debug.LogError(
                "TrackMapGenerator: Player Car is not assigned!"
            );

            return;
        }

        if (track == null)
        {
            Debug.LogError(
                "TrackMapGenerator: Track is not assigned!"
            );

            return;
        }

        recordedPoints.Clear();

        isRecording = true;
        lapCompleted = false;

        recordTimer = 0f;
        lapTime = 0f;

        startingPosition = playerCar.position;
        lastRecordedPosition = playerCar.position;

        // The first point is the start position, which lap detection returns to and the map marks
        // with a circle.
        recordedPoints.Add(playerCar.position);

        recordedPointCount = recordedPoints.Count;

        Debug.Log(
            "================================\n" +
            "TRACK RECORDING STARTED\n" +
            "================================"
        );
    }

    public void StopRecording()
    {
        if (!isRecording)
            return;

        isRecording = false;

        Debug.Log(
            "TRACK RECORDING STOPPED."
        );

        if (recordedPoints.Count >= 2)
            GenerateTrackMap();
    }

    private void RecordPosition()
    {
        if (playerCar == null)
            return;

        Vector3 position =
            playerCar.position;

        float distanceMoved =
            Vector3.Distance(
                lastRecordedPosition,
                position
            );

        // Samples closer than minimumDistance to the last kept point are dropped, so a stationary
        // car adds no points.
        if (distanceMoved < minimumDistance)
            return;

        recordedPoints.Add(position);

        lastRecordedPosition = position;

        recordedPointCount =
            recordedPoints.Count;
    }

    /// <summary>
    /// A lap counts only after 20 points and minimumLapTime, so the car being near the start at the
    /// beginning does not end it at once.
    /// </summary>
    private void CheckForLapCompletion()
    {
        if (recordedPoints.Count < 20)
            return;

        if (lapTime < minimumLapTime)
            return;

        float distanceToStart =
            Vector3.Distance(
                playerCar.position,
                startingPosition
            );

        if (distanceToStart <= finishDistance)
        {
            lapCompleted = true;

            // Tries to add a final sample near the start; it is skipped if the car moved less than
            // minimumDistance.
            RecordPosition();

            isRecording = false;

            Debug.Log(
                "================================\n" +
                "LAP COMPLETED!\n" +
                "Generating map...\n" +
                "================================"
            );

            GenerateTrackMap();
        }
    }

    public void GenerateTrackMap()
    {
        if (
            recordedPoints == null ||
            recordedPoints.Count < 2
        )
        {
            Debug.LogError(
                "Not enough recorded points!"
            );

            return;
        }

        // The bounds must be computed from the current points before WorldToMap is used below.
        Calculate2DBounds();

        Texture2D texture =
            new Texture2D(
                mapResolution,
                mapResolution,
                TextureFormat.RGBA32,
                false
            );

        Color[] transparent =
            new Color[
                mapResolution
                *
                mapResolution
            ];

        for (int i = 0; i < transparent.Length; i++)
            transparent[i] =
                new Color(0f, 0f, 0f, 0f);

        // Every pixel starts fully transparent, so only the drawn line is visible in the image.
        texture.SetPixels(transparent);

        for (int i = 0; i < recordedPoints.Count - 1; i++)
        {
            Vector2 start =
                WorldToMap(recordedPoints[i]);

            Vector2 end =
                WorldToMap(recordedPoints[i + 1]);

            DrawLine(
                texture,
                start,
                end,
                lineThickness,
                Color.white
            );
        }

        // Closes the loop from the last sample back to the first.
        Vector2 finishStart =
            WorldToMap(
                recordedPoints[
                    recordedPoints.Count - 1
                ]
            );

        Vector2 finishEnd =
            WorldToMap(
                recordedPoints[0]
            );

        DrawLine(
            texture,
            finishStart,
            finishEnd,
            lineThickness,
            Color.white
        );

        // The larger dot, three pixels wider than the line, marks the start position.
        DrawCircle(
            texture,
            finishEnd,
            lineThickness + 3,
            Color.white
        );

        byte[] png =
            texture.EncodeToPNG();

        Destroy(texture);

#if UNITY_EDITOR
        // The folder and the image are written to disk directly; Refresh imports them before the
        // data asset is created beside them.
        System.IO.Directory.CreateDirectory(outputFolder);

        string mapPath = outputFolder + "/" + mapFileName;
        System.IO.File.WriteAllBytes(mapPath, png);
        AssetDatabase.Refresh();

        TrackMapData data = ScriptableObject.CreateInstance<TrackMapData>();
        data.minX = minX;
        data.maxX = maxX;
        data.minZ = minZ;
        data.maxZ = maxZ;
        data.mapResolution = mapResolution;
        data.mapPadding = mapPadding;
        data.recordedPoints = recordedPoints.ToArray();

        string dataPath = outputFolder + "/" + dataFileName;
        AssetDatabase.CreateAsset(data, dataPath);
        AssetDatabase.SaveAssets();

        Debug.Log(
            "TRACK MAP SAVED!\n" +
            "Map: " + mapPath + "\n" +
            "Data: " + dataPath
        );
#else
        Debug.LogWarning(
            "Map generation requires the Unity Editor."
        );
#endif
    }

    private void Calculate2DBounds()
    {
        // The starting values are extremes, so the first point always replaces them.
        minX = float.MaxValue;
        maxX = float.MinValue;

        minZ = float.MaxValue;
        maxZ = float.MinValue;

        foreach (Vector3 point in recordedPoints)
        {
            // Ignore height (Y axis)
            if (point.x < minX)
                minX = point.x;

            if (point.x > maxX)
                maxX = point.x;

            if (point.z < minZ)
                minZ = point.z;

            if (point.z > maxZ)
                maxZ = point.z;
        }

        // Prevent division by zero
        if (
            Mathf.Approximately(
                minX,
                maxX
            )
        )
        {
            minX -= 1f;
            maxX += 1f;
        }

        if (
            Mathf.Approximately(
                minZ,
                maxZ
            )
        )
        {
            minZ -= 1f;
            maxZ += 1f;
        }
    }

    /// <summary>
    /// Converts world positions to pixel coordinates; at resolution 1024 and padding 0.08, minX
    /// maps to round(0.08*1023)=82.
    /// </summary>
    private Vector2 WorldToMap(
        Vector3 worldPosition
    )
    {
        float normalizedX =
            Mathf.InverseLerp(
                minX,
                maxX,
                worldPosition.x
            );

        float normalizedZ =
            Mathf.InverseLerp(
                minZ,
                maxZ,
                worldPosition.z
            );

        normalizedX = Mathf.Lerp(
            mapPadding,
            1f - mapPadding,
            normalizedX
        );

        normalizedZ = Mathf.Lerp(
            mapPadding,
            1f - mapPadding,
            normalizedZ
        );

        int pixelX =
            Mathf.RoundToInt(
                normalizedX
                *
                (mapResolution - 1)
            );

        int pixelY =
            Mathf.RoundToInt(
                normalizedZ
                *
                (mapResolution - 1)
            );

        return new Vector2(
            pixelX,
            pixelY
        );
    }

    private void DrawLine(
        Texture2D texture,
        Vector2 start,
        Vector2 end,
        int thickness,
        Color color
    )
    {
        // Stamps about one circle per pixel of length, so the line has no gaps; a zero-length line
        // still stamps twice at the same point.
        float distance =
            Vector2.Distance(start, end);

        int steps =
            Mathf.Max(
                1,
                Mathf.CeilToInt(distance)
            );

        for (int i = 0; i <= steps; i++)
        {
            float t =
                i / (float)steps;

            Vector2 point =
                Vector2.Lerp(
                    start,
                    end,
                    t
                );

            DrawCircle(
                texture,
                point,
                thickness,
                color
            );
        }
    }

    private void DrawCircle(
        Texture2D texture,
        Vector2 center,
        int radius,
        Color color
    )
    {
        // The bounding box is clamped to the texture, so circles near the edges never write
        // outside the texture.
        int startX =
            Mathf.Max(
                0,
                Mathf.FloorToInt(center.x - radius)
            );

        int endX =
            Mathf.Min(
                texture.width - 1,
                Mathf.CeilToInt(center.x + radius)
            );

        int startY =
            Mathf.Max(
                0,
                Mathf.FloorToInt(center.y - radius)
            );

        int endY =
            Mathf.Min(
                texture.height - 1,
                Mathf.CeilToInt(center.y + radius)
            );

        float radiusSquared =
            radius * radius;

        for (int x = startX; x <= endX; x++)
        {
            for (int y = startY; y <= endY; y++)
            {
                float dx = x - center.x;
                float dy = y - center.y;

                if (
                    dx * dx +
                    dy * dy
                    <=
                    radiusSquared
                )
                {
                    texture.SetPixel(
                        x,
                        y,
                        color
                    );
                }
            }
        }
    }

    /// <summary>
    /// Clears the state but not startingPosition; StartRecording sets that again.
    /// </summary>
    public void ResetRecording()
    {
        isRecording = false;
        lapCompleted = false;

        recordTimer = 0f;
        lapTime = 0f;

        recordedPoints.Clear();

        recordedPointCount = 0;

        Debug.Log(
            "TRACK RECORDING RESET."
        );
    }

    /// <summary>
    /// Draws the recorded path slightly above the ground in the Scene view, with a sphere at the
    /// start point.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (
            recordedPoints == null ||
            recordedPoints.Count < 2
        )
            return;

        for (
            int i = 0;
            i < recordedPoints.Count - 1;
            i++
        )
        {
            Gizmos.DrawLine(
                recordedPoints[i]
                + Vector3.up * 0.3f,

                recordedPoints[i + 1]
                + Vector3.up * 0.3f
            );
        }

        Gizmos.DrawSphere(
            recordedPoints[0]
            + Vector3.up * 0.5f,
            1f
        );
    }
}
