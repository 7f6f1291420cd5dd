/*
 * Turns a list of transforms into evenly spaced points along the straight segments between them,
 * and records the running path length at each point. It then answers index-based queries: a point,
 * a flat heading, the nearest point, a point some distance ahead, how sharply the line turns, and
 * the distance from the start. Rebuild runs in Awake and OnEnable, which ExecuteAlways also
 * triggers in edit mode. After line points move, Rebuild must be called again, because the queries
 * only read the cached arrays. Indices wrap around on a closed loop and are clamped on an open
 * line.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class AIRaceTrack : MonoBehaviour
{
    [Header("Racing Line")]
    [Tooltip("Transforms placed along the ideal racing line. The AI continuously follows the resulting line.")]
    public List<Transform> linePoints = new List<Transform>();

    [Min(0.5f)]
    public float sampleSpacing = 3f;

    [Header("Track")]
    public bool closedLoop = true;

    [Min(2f)]
    public float trackWidth = 10f;

    [Header("Debug")]
    public bool drawLine = true;
    public bool drawTrackWidth = false;
    public bool drawDirection = false;

    /// <summary>
    /// Filled by Rebuild and null until at least two non-null line points exist; queries check
    /// Count before reading it.
    /// </summary>
    Vector3[] samples;
    /// <summary>
    /// distances[i] is the path length from samples[0] to samples[i]; entry 0 keeps the array
    /// default of zero.
    /// </summary>
    float[] distances;
    /// <summary>
    /// On a closed loop this also includes the edge from the last sample back to the first, so it
    /// exceeds the last entry of distances.
    /// </summary>
    float totalLength;

    public int Count => samples != null ? samples.Length : 0;
    public float Length => totalLength;

    private void Awake()
    {
        Rebuild();
    }

    private void OnEnable()
    {
        Rebuild();
    }

    public void Rebuild()
    {
        if (linePoints == null || linePoints.Count < 2)
        {
            samples = null;
            distances = null;
            totalLength = 0f;
            return;
        }

        List<Vector3> rawPoints = new List<Vector3>();

        foreach (Transform point in linePoints)
        {
            if (point != null)
                rawPoints.Add(point.position);
        }

        // Null entries are skipped, so a list with two slots can still yield fewer than two
        // positions. Both early exits clear the cache so that Count reads zero.
        if (rawPoints.Count < 2)
        {
            samples = null;
            distances = null;
            totalLength = 0f;
            return;
        }

        List<Vector3> dense = new List<Vector3>();

        float spacing = Mathf.Max(0.5f, sampleSpacing);
        int edgeCount = closedLoop ? rawPoints.Count : rawPoints.Count - 1;

        for (int i = 0; i < edgeCount; i++)
        {
            Vector3 a = rawPoints[i];
            Vector3 b = rawPoints[(i + 1) % rawPoints.Count];

            float edgeLength = Vector3.Distance(a, b);
            // Each edge is cut into at least one step, so the real gap is edgeLength / steps and
            // never more than spacing. For example, a 10 m edge at 3 m spacing gives 4 steps at t
            // = 0, 0.25, 0.5 and 0.75, which places points 2.5 m apart.
            int steps = Mathf.Max(
                1,
                Mathf.CeilToInt(edgeLength / spacing)
            );

            for (int step = 0; step < steps; step++)
            {
                float t = (float)step / steps;
                dense.Add(Vector3.Lerp(a, b, t));
            }
        }

        // Each edge stops before its end point, because the next edge starts there. An open line
        // has no next edge for its last point, so that point is appended here.
        if (!closedLoop)
            dense.Add(rawPoints[rawPoints.Count - 1]);

        samples = dense.ToArray();

        if (samples.Length < 2)
            return;

        distances = new float[samples.Length];
        totalLength = 0f;

        for (int i = 1; i < samples.Length; i++)
        {
            totalLength += Vector3.Distance(samples[i - 1], samples[i]);
            distances[i] = totalLength;
        }

        if (closedLoop)
        {
            totalLength += Vector3.Distance(
                samples[samples.Length - 1],
                samples[0]
            );
        }
    }

    public Vector3 GetPoint(int index)
    {
        if (Count == 0)
            return transform.position;

        return samples[WrapIndex(index)];
    }

    public Vector3 GetForward(int index)
    {
        if (Count < 2)
            return transform.forward;

        // A central difference over the two neighbours, flattened to the ground plane. At the
        // clamped ends of an open line, one neighbour is the point itself.
        Vector3 forward =
            GetPoint(index + 1) -
            GetPoint(index - 1);

        forward.y = 0f;

        if (forward.sqrMagnitude < 0.0001f)
            return transform.forward;

        return forward.normalized;
    }

    public int FindClosestPoint(Vector3 position)
    {
        if (Count == 0)
            return 0;

        float best = float.PositiveInfinity;
        int bestIndex = 0;

        // A linear scan over every sample, comparing horizontal distance only: the query position
        // is lifted to each sample's height. On ties the lowest index wins.
        for (int i = 0; i < Count; i++)
        {
            Vector3 point = samples[i];

            Vector3 flatPosition = new Vector3(
                position.x,
                point.y,
                position.z
            );

            float distance =
                (flatPosition - point).sqrMagnitude;

            if (distance < best)
            {
                best = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    public int GetPointAhead(
        int currentIndex,
        float distanceAhead)
    {
        // Converts metres into a sample count using the nominal spacing, always at least one
        // sample. For example, 20 m at 3 m spacing gives 7 samples. Real gaps can be shorter than
        // sampleSpacing, so the result may lie somewhat closer than distanceAhead.
        int samplesAhead = Mathf.Max(
            1,
            Mathf.RoundToInt(distanceAhead / Mathf.Max(0.5f, sampleSpacing))
        );

        return WrapIndex(currentIndex + samplesAhead);
    }

    public float GetCurvature(int index, int lookSamples = 8)
    {
        if (Count < 5)
            return 0f;

        Vector3 before = GetPoint(index - lookSamples);
        Vector3 current = GetPoint(index);
        Vector3 after = GetPoint(index + lookSamples);

        Vector3 firstDirection = (current - before);
        Vector3 secondDirection = (after - current);

        firstDirection.y = 0f;
        secondDirection.y = 0f;

        if (firstDirection.sqrMagnitude < 0.0001f ||
            secondDirection.sqrMagnitude < 0.0001f)
        {
            return 0f;
        }

        // Flat turn angle in degrees between the incoming and outgoing chords, divided by the
        // straight distance across them. For example, a 90° turn over a 30 m chord returns 3.
        float angle = Vector3.Angle(
            firstDirection.normalized,
            secondDirection.normalized
        );

        float length = Vector3.Distance(before, after);

        if (length < 0.01f)
            return 0f;

        return angle / length;
    }

    public float GetDistanceFromStart(int index)
    {
        if (Count == 0)
            return 0f;

        return distances[WrapIndex(index)];
    }

    private int WrapIndex(int index)
    {
        if (!closedLoop)
            return Mathf.Clamp(index, 0, Count - 1);

        // The double modulo maps negative indices too. For example, with 10 samples, -3 becomes 7.
        // The clamp branch requires Count > 0, which every caller checks first.
        return ((index % Count) + Count) % Count;
    }

    private void OnDrawGizmos()
    {
        if (!drawLine || Count < 2)
            return;

        for (int i = 0; i < Count - 1; i++)
        {
            Vector3 point = GetPoint(i);
            Vector3 next = GetPoint(i + 1);

            Gizmos.DrawLine(point, next);

            if (drawTrackWidth)
            {
                // The horizontal perpendicular to the local heading, used to draw a bar of
                // trackWidth centred on the line.
                Vector3 side = Vector3
                    .Cross(Vector3.up, GetForward(i))
                    .normalized;

                Gizmos.DrawLine(
                    point - side * trackWidth * 0.5f,
                    point + side * trackWidth * 0.5f
                );
            }

            if (drawDirection && i % 5 == 0)
            {
                Gizmos.DrawRay(
                    point,
                    GetForward(i) * 2f
                );
            }
        }

        if (closedLoop)
        {
            Gizmos.DrawLine(
                GetPoint(Count - 1),
                GetPoint(0)
            );
        }
    }
}
