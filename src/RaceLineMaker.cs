using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class RaceLineMaker : MonoBehaviour
{
    [Header("REFERENCES")]
    [Tooltip("Your player Porsche.")]
    public Transform playerCar;

    [Tooltip("Your entire Nürburgring track root.")]
    public Transform track;

    [Tooltip("Optional reset button.")]
    public Button resetButton;

    [Header("RECORDING SETTINGS")]
    [Tooltip("How often the car is sampled.")]
    [Range(0.03f, 0.5f)]
    public float recordInterval = 0.1f;

    [Tooltip("Minimum distance before another point is recorded.")]
    public float minimumDistance = 0.5f;

    [Tooltip("Track name stored inside the asset.")]
    public string trackName = "Nurburgring GP";

    [Header("LAP DETECTION")]
    [Tooltip("Distance from starting point needed to finish.")]
    public float finishDistance = 15f;

    [Tooltip("Minimum time before lap completion can be detected.")]
    public float minimumLapTime = 30f;

    [Header("OUTPUT")]
    [Tooltip("Folder inside Assets.")]
    public string outputFolder = "Assets/GeneratedTrackMap";

    [Tooltip("Name of the saved race line asset.")]
    public string dataFileName = "GarleZa_RaceLineData.asset";

    [Header("STATUS")]
    [SerializeField]
    private bool isRecording;

    [SerializeField]
    private bool lapCompleted;

    [SerializeField]
    private int recordedPointCount;

    [SerializeField]
    private float lapTime;

    [SerializeField]
    private float totalDistance;

    private float recordTimer;

    private Vector3 startingPosition;

    private Vector3 lastRecordedPosition;

    private float distanceTravelled;

    [System.Serializable]
    private class RecordedPoint
    {
        public Vector3 position;
        public Vector3 forward;
        public float speedKmh;
        public float distanceFromStart;
        public float timeFromStart;
    }

    private List<RecordedPoint> recordedPoints = new List<RecordedPoint>();

    private void Start()
    {
        if (resetButton != null)
        {
            resetButton.onClick.AddListener(ResetRecording);
        }

        Debug.Log(
            "======================================\n" +
            "GARLEZA RACE LINE MAKER READY\n" +
            "Press R to start recording.\n" +
            "Drive one complete lap.\n" +
            "======================================"
        );
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.R))
        {
            if (isRecording)
            {
                StopRecording();
            }
            else
            {
                StartRecording();
            }
        }

        if (!isRecording)
            return;

        lapTime += Time.deltaTime;
        recordTimer += Time.deltaTime;

        if (recordTimer >= recordInterval)
        {
            RecordPosition();
            recordTimer = 0f;
        }

        CheckForLapCompletion();
    }

    public void StartRecording()
    {
        if (playerCar == null)
        {
            Debug.LogError("RaceLineMaker: Player Car is not assigned!");
            return;
        }

        if (track == null)
        {
            Debug.LogError("RaceLineMaker: Track is not assigned!");
            return;
        }

        recordedPoints.Clear();

        isRecording = true;
        lapCompleted = false;

        recordTimer = 0f;
        lapTime = 0f;
        distanceTravelled = 0f;

        startingPosition = playerCar.position;
        lastRecordedPosition = playerCar.position;

        AddPoint();

        recordedPointCount = recordedPoints.Count;

        Debug.Log(
            "======================================\n" +
            "RACE LINE RECORDING STARTED\n" +
            "Drive normally.\n" +
            "Use your REAL racing line.\n" +
            "======================================"
        );
    }

    public void StopRecording()
    {
        if (!isRecording)
            return;

        isRecording = false;

        Debug.Log("RACE LINE RECORDING STOPPED.");

        if (recordedPoints.Count >= 2)
        {
            SaveRaceLine();
        }
    }

    private void RecordPosition()
    {
        if (playerCar == null)
            return;

        Vector3 currentPosition = playerCar.position;

        float movement = Vector3.Distance(
            lastRecordedPosition,
            currentPosition
        );

        if (movement < minimumDistance)
            return;

        distanceTravelled += movement;

        AddPoint();

        lastRecordedPosition = currentPosition;

        recordedPointCount = recordedPoints.Count;
        totalDistance = distanceTravelled;
    }

    private void AddPoint()
    {
        if (playerCar == null)
            return;

        RecordedPoint point = new RecordedPoint();

        point.position = playerCar.position;

        Vector3 forward = playerCar.forward;
        forward.y = 0f;

        if (forward.sqrMagnitude > 0.001f)
        {
            forward.Normalize();
        }
        else
        {
            forward = Vector3.forward;
        }

        point.forward = forward;

        Rigidbody rb = playerCar.GetComponent<Rigidbody>();

        if (rb != null)
        {
            point.speedKmh = rb.linearVelocity.magnitude * 3.6f;
        }
        else
        {
            point.speedKmh = 0f;
        }

        point.distanceFromStart = distanceTravelled;
        point.timeFromStart = lapTime;

        recordedPoints.Add(point);
    }

    private void CheckForLapCompletion()
    {
        if (recordedPoints.Count < 20)
            return;

        if (lapTime < minimumLapTime)
            return;

        float distanceFromFinish = Vector3.Distance(
            playerCar.position,
            startingPosition
        );

        if (distanceFromFinish <= finishDistance)
        {
            CompleteLap();
        }
    }

    private void CompleteLap()
    {
        if (!isRecording)
            return;

        lapCompleted = true;
        isRecording = false;

        RecordPosition();

        Debug.Log(
            "======================================\n" +
            "RACE LINE LAP COMPLETED!\n" +
            "Lap Time: " + lapTime.ToString("F2") + " seconds\n" +
            "Points: " + recordedPoints.Count + "\n" +
            "Distance: " + distanceTravelled.ToString("F1") + " m\n" +
            "Saving race line...\n" +
            "======================================"
        );

        SaveRaceLine();
    }

    private void SaveRaceLine()
    {
#if UNITY_EDITOR

        if (!AssetDatabase.IsValidFolder(outputFolder))
        {
            string[] folders = outputFolder.Split('/');

            string current = folders[0];

            for (int i = 1; i < folders.Length; i++)
            {
                string next = current + "/" + folders[i];

                if (!AssetDatabase.IsValidFolder(next))
                {
                    AssetDatabase.CreateFolder(
                        current,
                        folders[i]
                    );
                }

                current = next;
            }
        }

        RaceLineData asset =
            ScriptableObject.CreateInstance<RaceLineData>();

        asset.trackName = trackName;
        asset.totalLapDistance = distanceTravelled;
        asset.recordedLapTime = lapTime;

        asset.points =
            new RaceLineData.RacePoint[recordedPoints.Count];

        for (int i = 0; i < recordedPoints.Count; i++)
        {
            RecordedPoint source = recordedPoints[i];

            RaceLineData.RacePoint destination =
                new RaceLineData.RacePoint();

            destination.position = source.position;
            destination.forward = source.forward;
            destination.speedKmh = source.speedKmh;
            destination.distanceFromStart =
                source.distanceFromStart;

            destination.timeFromStart =
                source.timeFromStart;

            asset.points[i] = destination;
        }

        string path =
            outputFolder + "/" + dataFileName;

        AssetDatabase.CreateAsset(
            asset,
            path
        );

        AssetDatabase.SaveAssets();
        AssetDatabase.Refresh();

        Debug.Log(
            "======================================\n" +
            "RACE LINE DATA SAVED!\n" +
            "File:\n" +
            path +
            "\n======================================"
        );

#else
        Debug.LogWarning(
            "Race line saving requires the Unity Editor."
        );
#endif
    }

    public void ResetRecording()
    {
        isRecording = false;
        lapCompleted = false;

        recordTimer = 0f;
        lapTime = 0f;
        distanceTravelled = 0f;

        recordedPoints.Clear();

        recordedPointCount = 0;
        totalDistance = 0f;

        Debug.Log("RACE LINE RECORDING RESET.");
    }

    private void OnDrawGizmos()
    {
        if (recordedPoints == null ||
            recordedPoints.Count < 2)
            return;

        for (int i = 0;
             i < recordedPoints.Count - 1;
             i++)
        {
            Vector3 a =
                recordedPoints[i].position +
                Vector3.up * 0.3f;

            Vector3 b =
                recordedPoints[i + 1].position +
                Vector3.up * 0.3f;

            Gizmos.DrawLine(a, b);
        }

        Gizmos.DrawSphere(
            recordedPoints[0].position +
            Vector3.up * 0.5f,
            1.0f
        );
    }
}
